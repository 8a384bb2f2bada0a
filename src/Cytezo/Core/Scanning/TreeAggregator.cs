using Cytezo.Core.Classification;
using Cytezo.Core.Models;
using Cytezo.Core.Sorting;

namespace Cytezo.Core.Scanning;

/// <summary>
/// Builds the searchable tree from a flat record set, then rolls sizes up the parents and ranks every directory.
/// </summary>
/// <remarks>
/// Runs on a worker thread. The tree is only published to the UI once Aggregate has finished, so the UI never sees
/// a half-summed node.
/// </remarks>
public static class TreeAggregator
{
    /// <summary>Generic entry point: plain subtree aggregation, risk taken from nodes already classified.</summary>
    public static FileSystemNode BuildTree(IReadOnlyList<FileSystemNode> flat, ulong rootId)
    {
        FileSystemNode root = Link(flat, rootId);
        Aggregate(root);
        return root;
    }

    /// <summary>
    /// Scan-completion entry point: link + risk classification + aggregation. The optional
    /// <paramref name="classifier"/> is used for each path when given; otherwise the static
    /// <see cref="SystemRiskClassifier.Classify"/> rule applies.
    /// </summary>
    public static FileSystemNode BuildScanTree(
        IReadOnlyList<FileSystemNode> flat, ulong rootId, SystemRiskClassifier? classifier = null)
    {
        FileSystemNode root = Link(flat, rootId);
        ClassifyRisk(root, classifier);
        Aggregate(root);
        return root;
    }

    /// <summary>Phase 1: attach children to parents. Unknown or self parents leave the record detached.</summary>
    public static FileSystemNode Link(IReadOnlyList<FileSystemNode> flat, ulong rootId)
    {
        var byId = new Dictionary<ulong, FileSystemNode>(flat.Count);
        foreach (FileSystemNode n in flat)
            byId.TryAdd(n.Id, n);

        if (!byId.TryGetValue(rootId, out FileSystemNode? root))
            throw new InvalidOperationException("Root not found.");

        foreach (FileSystemNode n in byId.Values)
        {
            n.ClearChildren();
            n.Parent = null;
        }

        foreach (FileSystemNode n in byId.Values)
        {
            if (n.Id == rootId || n.ParentId == n.Id) continue;
            if (byId.TryGetValue(n.ParentId, out FileSystemNode? parent) && parent.IsDirectory)
            {
                n.Parent = parent;
                parent.Children.Add(n);
            }
        }

        root.Parent = null;
        return root;
    }

    /// <summary>Phase 2: roll sizes up the tree and count descendants at each level.</summary>
    public static void Aggregate(FileSystemNode root)
    {
        // PARALLEL: the top level's subtrees are independent, so each is aggregated on its own, and the root is
        // then summed from its settled children.
        var dirs = root.ChildNodes.Where(c => c.IsDirectory).ToList();
        if (dirs.Count > 1)
        {
            System.Threading.Tasks.Parallel.ForEach(dirs, AggregateSubtree);
            AggregateDirectory(root);
        }
        else AggregateSubtree(root);
    }

    /// <summary>
    /// Deepest-first, so a directory's children are settled before it. Iterative to keep deep
    /// hierarchies off the thread stack.
    /// </summary>
    private static void AggregateSubtree(FileSystemNode root)
    {
        List<FileSystemNode> dirs = CollectDirectories(root);
        for (int i = dirs.Count - 1; i >= 0; i--)
            AggregateDirectory(dirs[i]);
    }

    public static void AggregateDirectory(FileSystemNode dir)
    {
        long size = 0, allocated = 0;
        int files = 0, folders = 0;
        bool protectedChild = false;
        bool unknownChild = false;

        foreach (FileSystemNode child in dir.ChildNodes)
        {
            // A folder this scan never filled must make its parent UNKNOWN, not zero.
            if (child.IsDirectory && (child.SubtreeUnknown || child.ContainsUnknown)) unknownChild = true;

            // Hard links are skipped so shared data is not counted twice.
            if (!child.IsHardLink)
            {
                size += Math.Max(0, child.SizeBytes);
                allocated += Math.Max(0, child.AllocatedBytes);
            }

            if (child.IsDirectory)
            {
                folders += 1 + child.DescendantFolderCount;
                files += child.DescendantFileCount;
                protectedChild |= child.ContainsProtected;
            }
            else
            {
                files++;
            }

            protectedChild |= child.RiskLevel >= RiskLevel.Protected;
        }

        dir.SizeBytes = size;
        dir.AllocatedBytes = allocated;
        dir.DescendantFileCount = files;
        dir.DescendantFolderCount = folders;
        dir.ContainsProtected = protectedChild;
        dir.ContainsUnknown = unknownChild;

        if (dir.ChildCount > 1)
            dir.Children.Sort(NodeSortComparer.Instance);
    }

    /// <summary>
    /// Scan-wide risk pass. Each node's path is its explicit path when it has one, otherwise it is joined from
    /// its parent's path with <see cref="FileSystemNode.JoinPath"/>. With more than one top-level directory the
    /// root and its direct files are classified here and the directory subtrees run in parallel; otherwise one
    /// sequential pass covers the whole tree.
    /// </summary>
    public static void ClassifyRisk(FileSystemNode root, SystemRiskClassifier? classifier = null)
    {
        string rootPath = root.FullPath;
        List<FileSystemNode> dirs = root.ChildNodes.Where(c => c.IsDirectory).ToList();

        if (dirs.Count <= 1)
        {
            // Too small to be worth the split: one sequential pass.
            ClassifySubtree(root, rootPath, classifier);
            return;
        }

        // The root and its direct files are classified here; the directory subtrees follow in parallel.
        root.RiskLevel = classifier?.ClassifyPath(rootPath, isDirectory: true) ?? SystemRiskClassifier.Classify(rootPath, isDirectory: true);
        foreach (FileSystemNode child in root.ChildNodes)
            if (!child.IsDirectory)
            {
                string childPath = child.HasExplicitPath ? child.FullPath : FileSystemNode.JoinPath(rootPath, child.Name);
                child.RiskLevel = classifier?.ClassifyPath(childPath, false) ?? SystemRiskClassifier.Classify(childPath, false);
            }

        // Each task owns a disjoint directory subtree.
        System.Threading.Tasks.Parallel.ForEach(dirs, dir => ClassifySubtree(
            dir,
            dir.HasExplicitPath ? dir.FullPath : FileSystemNode.JoinPath(rootPath, dir.Name),
            classifier));
    }

    // Iterative (explicit stack) so deep trees do not exhaust the thread stack.
    private static void ClassifySubtree(FileSystemNode root, string rootPath, SystemRiskClassifier? classifier)
    {
        var stack = new Stack<(FileSystemNode Node, string Path)>();
        stack.Push((root, rootPath));
        while (stack.Count > 0)
        {
            var (node, path) = stack.Pop();
            node.RiskLevel = classifier?.ClassifyPath(path, node.IsDirectory) ?? SystemRiskClassifier.Classify(path, node.IsDirectory);
            foreach (FileSystemNode child in node.ChildNodes)
            {
                string childPath = child.HasExplicitPath ? child.FullPath : FileSystemNode.JoinPath(path, child.Name);
                if (child.IsDirectory) stack.Push((child, childPath));
                else child.RiskLevel = classifier?.ClassifyPath(childPath, false) ?? SystemRiskClassifier.Classify(childPath, false);
            }
        }
    }

    public static void ApplyPathsAndRisk(FileSystemNode root)
    {
        if (root.Parent is null && !root.HasExplicitPath && !string.IsNullOrWhiteSpace(root.Name))
            root.FullPath = root.Name;

        ClassifyRisk(root, null);
        List<FileSystemNode> dirs = CollectDirectories(root);

        // Deepest folders first, so a child folder's ContainsProtected is settled before its parent reads it.
        // Every directory is ASSIGNED here (no |=), so a stale flag from an earlier scan cannot survive.
        for (int i = dirs.Count - 1; i >= 0; i--)
        {
            FileSystemNode d = dirs[i];
            bool contains = false;
            // A protected direct child, or a child folder that already contains one.
            foreach (FileSystemNode? c in d.ChildNodes)
                if (c.RiskLevel >= RiskLevel.Protected || (c.IsDirectory && c.ContainsProtected)) { contains = true; break; }
            d.ContainsProtected = contains;
        }
    }

    /// <summary>Refolds the ContainsProtected and ContainsUnknown flags for a node and every ancestor above it,
    /// from each directory's direct children: an O(depth) update instead of a whole-tree pass.</summary>
    public static void RefreshContainmentUpwards(FileSystemNode node)
    {
        for (FileSystemNode? n = node; n is not null; n = n.Parent)
        {
            if (!n.IsDirectory) continue;
            bool contains = false;
            bool unknown = false;
            foreach (FileSystemNode c in n.ChildNodes)
            {
                if (c.RiskLevel >= RiskLevel.Protected || (c.IsDirectory && c.ContainsProtected)) contains = true;
                if (c.IsDirectory && (c.SubtreeUnknown || c.ContainsUnknown)) unknown = true;
            }
            n.ContainsProtected = contains;
            n.ContainsUnknown = unknown;
        }
    }


    private static List<FileSystemNode> CollectDirectories(FileSystemNode root)
    {
        var dirs = new List<FileSystemNode>();
        var stack = new Stack<FileSystemNode>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            FileSystemNode n = stack.Pop();
            if (!n.IsDirectory) continue;
            dirs.Add(n);
            foreach (FileSystemNode c in n.ChildNodes)
                if (c.IsDirectory) stack.Push(c);
        }
        return dirs;
    }
}
