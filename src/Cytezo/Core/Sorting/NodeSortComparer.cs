namespace Cytezo.Core.Sorting;

/// <summary>
/// Deterministic UI ordering for a folder's children: by kind, then size descending, then
/// case-insensitive name. Single instance is shared; the comparer is stateless so it is thread-safe.
/// </summary>
public sealed class NodeSortComparer : IComparer<Cytezo.Core.Models.FileSystemNode>
{
    public static NodeSortComparer Instance { get; } = new NodeSortComparer();

    public int Compare(Cytezo.Core.Models.FileSystemNode? x, Cytezo.Core.Models.FileSystemNode? y)
    {
        if (ReferenceEquals(x, y)) return 0;
        if (x is null) return 1;
        if (y is null) return -1;

        // Kind first.
        int byKind = ((int)x.Kind).CompareTo((int)y.Kind);
        if (byKind != 0) return byKind;

        // Larger size first, so descending.
        int bySize = y.SizeBytes.CompareTo(x.SizeBytes);
        if (bySize != 0) return bySize;

        return StringComparer.OrdinalIgnoreCase.Compare(x.Name, y.Name);
    }
}
