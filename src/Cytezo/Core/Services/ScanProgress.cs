using CyteZo.Core.Models;

namespace CyteZo.Core.Services;

/// <summary>
/// One snapshot of a running scan. <see cref="RootItem"/> is the live tree the scanner is
/// filling; read it through <see cref="FSItem.SnapshotForUI(int)"/>.
/// </summary>
public sealed class ScanProgress
{
    public long FileCount { get; init; }
    public long DirectoryCount { get; init; }
    public long TotalBytes { get; init; }

    /// <summary>Folders that could not be read.</summary>
    public int Errors { get; init; }

    public string CurrentPath { get; init; } = string.Empty;
    public FSItem? RootItem { get; init; }
}
