using Cytezo.Core.Models;

namespace Cytezo.Core.Scanning;

/// <summary>
/// Searches the populated tree without building a second index: every node is already there in memory, so the
/// filter is a walk.
///
/// Matching is case-insensitive, so a user typing "users" does not miss "Users".</summary>
public static class TreeSearch
{
    /// <summary>
    /// Finds every node under <paramref name="root"/> whose NAME matches, keeping at most <paramref name="maxResults"/>
    /// so a one-letter query on a big tree cannot allocate the whole tree.
    /// </summary>
    public static SearchOutcome Find(FileSystemNode root, string query, int maxResults, CancellationToken ct = default)
    {
        var match = CreateMatcher(query);
        if (match is null) return new SearchOutcome(Array.Empty<FileSystemNode>(), 0, false);

        // A bounded set of the BIGGEST matches, not the first N found.
        var top = new PriorityQueue<FileSystemNode, long>(); // smallest total first, so the cap evicts the smallest
        int total = 0, seen = 0;
        var stack = new Stack<FileSystemNode>();
        foreach (FileSystemNode c in root.ChildNodes)
            stack.Push(c);

        while (stack.Count > 0)
        {
            if ((++seen & 16383) == 0)
                ct.ThrowIfCancellationRequested(); // a long walk stays responsive to cancellation

            FileSystemNode node = stack.Pop();
            if (match(node.Name))
            {
                total++;
                top.Enqueue(node, node.SizeBytes);
                if (top.Count > maxResults) top.Dequeue();
            }

            foreach (FileSystemNode child in node.ChildNodes)
                stack.Push(child);
        }

        return new SearchOutcome(Drain(top), total, total > maxResults);
    }

    /// <summary>
    /// The N biggest files under a subtree, exact rather than sampled: every file is considered and only the
    /// bounded top is kept.
    /// </summary>
    public static SearchOutcome LargestFiles(FileSystemNode root, int count, CancellationToken ct = default)
    {
        var top = new PriorityQueue<FileSystemNode, long>();
        int files = 0, seen = 0;
        var stack = new Stack<FileSystemNode>();
        stack.Push(root);

        while (stack.Count > 0)
        {
            if ((++seen & 16383) == 0) ct.ThrowIfCancellationRequested();

            FileSystemNode node = stack.Pop();
            if (!node.IsDirectory)
            {
                // Hard links are left out: they are not counted in folder sizes either.
                if (node.IsHardLink) continue;
                files++;
                if (top.Count < count) top.Enqueue(node, node.SizeBytes);
                else if (top.TryPeek(out _, out long smallest) && node.SizeBytes > smallest)
                {
                    top.Dequeue();
                    top.Enqueue(node, node.SizeBytes);
                }
                continue;
            }
            foreach (FileSystemNode child in node.ChildNodes)
                stack.Push(child);
        }

        return new SearchOutcome(Drain(top), files, files > count);
    }

    /// <summary>A wildcard query when it has <c>*</c> or <c>?</c>, otherwise a plain contains. Null = match
    /// nothing (an empty query).</summary>
    public static Func<string, bool>? CreateMatcher(string? query)
    {
        string q = query?.Trim() ?? "";
        if (q.Length == 0) return null;

        if (q.IndexOfAny(new[] { '*', '?' }) >= 0)
            return name => WildcardMatch(name, q);

        return name => name.Contains(q, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Case-insensitive wildcard match (Windows file search shorthand).</summary>
    public static bool WildcardMatch(string text, string pattern)
    {
        int t = 0, p = 0, star = -1, mark = 0;

        while (t < text.Length)
        {
            if (p < pattern.Length && (pattern[p] == '?' || char.ToUpperInvariant(pattern[p]) == char.ToUpperInvariant(text[t])))
            {
                t++;
                p++;
            }
            else if (p < pattern.Length && pattern[p] == '*')
            {
                star = p++;
                mark = t;
            }
            else if (star >= 0)
            {
                p = star + 1;
                t = ++mark;
            }
            else
            {
                return false;
            }
        }

        while (p < pattern.Length && pattern[p] == '*') p++;
        return p == pattern.Length;
    }

    // The queue keeps the SMALLEST at the top so the cap evicts the smallest; output wants the reverse.
    private static List<FileSystemNode> Drain(PriorityQueue<FileSystemNode, long> q)
    {
        var list = new List<FileSystemNode>(q.Count);
        while (q.Count > 0) list.Add(q.Dequeue());
        list.Reverse();
        return list;
    }

    public sealed record SearchOutcome(IReadOnlyList<FileSystemNode> Items, int TotalMatches, bool Truncated);
}
