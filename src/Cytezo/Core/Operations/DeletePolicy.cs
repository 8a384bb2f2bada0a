/*
 * Decides whether an entry may be deleted, renamed or written into. Protected and Critical entries
 * never may; neither may a folder the scan has not filled (its contents are not known) nor one
 * holding a protected entry, which would go with it.
 */
using Cytezo.Core.Models;

namespace Cytezo.Core.Operations;

public static class DeletePolicy
{
    public static bool CanDelete(RiskLevel level) => level < RiskLevel.Protected;

    public static bool CanDelete(FileSystemNode node) => GetBlockReason(node) is null;

    /// <summary>Why the entry may not be changed, or null when it may.</summary>
    public static string? GetBlockReason(FileSystemNode node)
    {
        if (node.RiskLevel == RiskLevel.Critical)
            return "Mục hệ thống quan trọng (đỏ) — không được xóa hay đổi tên.";
        if (node.RiskLevel == RiskLevel.Protected)
            return "Mục được bảo vệ (cam) — không được xóa hay đổi tên.";
        if (node.IsDirectory && (node.SubtreeUnknown || node.ContainsUnknown))
            return "Thư mục chưa quét xong — hãy quét đầy đủ trước khi xóa hay đổi tên.";
        if (node.IsDirectory && node.ContainsProtected)
            return "Thư mục chứa mục được bảo vệ — không thể xóa hay đổi tên.";
        return null;
    }
}
