/*
 * One entry of a scanned tree. Sizes and counts are rolled up by TreeAggregator; the path is
 * explicit when a scanner sets it, otherwise joined from the parent's path. Children is the
 * sortable list (NodeSortComparer order), ChildNodes the read view of it.
 */
using Cytezo.Core.Classification;

namespace Cytezo.Core.Models;

public sealed class FileSystemNode
{
    private static readonly FileSystemNode[] NoChildren = [];
    private string _name;
    private string? _fullPath;
    private List<FileSystemNode>? _children;

    public FileSystemNode(ulong id, ulong parentId, string name, bool isDirectory, long sizeBytes, long allocatedBytes, DateTimeOffset modifiedUtc)
    {
        Id = id;
        ParentId = parentId;
        IsDirectory = isDirectory;
        _name = name;
        Kind = FileTypeClassifier.KindOf(name, isDirectory);
        SizeBytes = sizeBytes;
        AllocatedBytes = allocatedBytes;
        ModifiedUtc = modifiedUtc;
    }

    public ulong Id { get; }
    public ulong ParentId { get; set; }
    public bool IsDirectory { get; }

    /// <summary>Setting the name (a rename) works the stored Kind out again.</summary>
    public string Name
    {
        get => _name;
        set { _name = value; Kind = FileTypeClassifier.KindOf(value, IsDirectory); }
    }

    public FileTypeKind Kind { get; private set; }
    public long SizeBytes { get; set; }
    public long AllocatedBytes { get; set; }
    public DateTimeOffset ModifiedUtc { get; set; }

    /// <summary>The explicit path when one was set, otherwise the parent's path joined with the name.</summary>
    public string FullPath
    {
        get => _fullPath ?? (Parent is null ? _name : JoinPath(Parent.FullPath, _name));
        set => _fullPath = value;
    }

    public bool HasExplicitPath => _fullPath is not null;
    public FileSystemNode? Parent { get; set; }

    /// <summary>Created on first use, so files carry no list.</summary>
    public List<FileSystemNode> Children => _children ??= [];
    public IReadOnlyList<FileSystemNode> ChildNodes => (IReadOnlyList<FileSystemNode>?)_children ?? NoChildren;
    public int ChildCount => _children?.Count ?? 0;
    public void ClearChildren() => _children = null;

    public RiskLevel RiskLevel { get; set; }
    /// <summary>A folder the scan has not filled yet: its size is not known.</summary>
    public bool SubtreeUnknown { get; set; }
    /// <summary>Some folder below this one is still <see cref="SubtreeUnknown"/>.</summary>
    public bool ContainsUnknown { get; set; }
    /// <summary>Some entry below this one is Protected or Critical.</summary>
    public bool ContainsProtected { get; set; }
    public bool IsReparsePoint { get; set; }
    /// <summary>A further name of a file counted elsewhere; left out of folder sizes.</summary>
    public bool IsHardLink { get; set; }
    public int DescendantFileCount { get; set; }
    public int DescendantFolderCount { get; set; }

    /// <summary>"C:\" + "x" gives "C:\x", "C:\a" + "x" gives "C:\a\x". A Windows-shaped parent keeps its
    /// backslash on any system; other parents take the system's separator.</summary>
    public static string JoinPath(string parent, string name)
    {
        if (parent.Length == 0) return name;
        if (parent[^1] is '\\' or '/') return parent + name;
        return parent + (parent.Contains('\\') ? '\\' : Path.DirectorySeparatorChar) + name;
    }
}
