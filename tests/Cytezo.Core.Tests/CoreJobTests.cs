/*
 * These tests exercise the core pipeline. TreeAggregator builds a classified tree from a flat node
 * list, and QuickPreviewBuilder lists only the top level. TreeSearch answers name, wildcard and
 * largest-file queries, SystemRiskClassifier grades paths, and ScanCoordinator picks between a
 * fast engine and a fallback engine. ScanTree is a shared fixture that gives the rollup and search
 * tests the same known tree. Engine and Sink are fakes that count calls and record progress, so
 * the coordinator's choices can be checked.
 */
using System.IO;
using Cytezo.Core.Classification;
using Cytezo.Core.Models;
using Cytezo.Core.Operations;
using Cytezo.Core.Scanning;

namespace Cytezo.Core.Tests;

public class CoreJobTests
{
    /// <summary>
    /// The helper uses size for both the size and allocated values and gives every node the Unix
    /// epoch as its modified time. It is internal static so that OperationRuleTests can import it
    /// with using static.
    /// </summary>
    internal static FileSystemNode N(ulong id, ulong parent, string name, bool dir, long size = 0)
        => new(id, parent, name, dir, size, size, DateTimeOffset.UnixEpoch);

    /// <summary>
    /// A fixed Windows layout is handed to the classifier, so every expected risk level below is
    /// judged against these folders.
    /// </summary>
    private static readonly SystemPaths Win = new()
    {
        WindowsRoot = @"C:\Windows", ProgramFiles = @"C:\Program Files", ProgramFilesX86 = @"C:\Program Files (x86)",
        ProgramData = @"C:\ProgramData", UsersRoot = @"C:\Users", SystemDrive = "C:", TempRoot = @"C:\Users\me\AppData\Local\Temp"
    };

    // C:\ { Windows\System32\k.dll 100, data\ { a.zip 10, b.txt 5, link.txt 5 (hard link), pending\ (unfilled) } }
    private static FileSystemNode ScanTree()
    {
        // Only the root gets a FullPath. Descendant paths such as C:\Windows\System32\k.dll are
        // built from it by the aggregator.
        var root = N(1, 0, "C:", true);
        root.FullPath = @"C:\";
        // A hard-linked file counts as a file but adds no bytes, which is why data totals 15 (10 +
        // 5) and not 20.
        var link = N(7, 4, "link.txt", false, 5);
        link.IsHardLink = true;
        // An unfilled folder makes every ancestor report ContainsUnknown, here data and the root,
        // but not Windows.
        var pending = N(8, 4, "pending", true);
        pending.SubtreeUnknown = true;
        // The orphan's parent id 99 matches no node, so its 1000 bytes never reach the root: 100 +
        // 10 + 5 = 115.
        var flat = new List<FileSystemNode>
        {
            root, N(2, 1, "Windows", true), N(3, 2, "System32", true), N(9, 3, "k.dll", false, 100),
            N(4, 1, "data", true), N(5, 4, "a.zip", false, 10), N(6, 4, "b.txt", false, 5), link, pending,
            N(10, 99, "orphan", false, 1000)
        };
        // The argument 1 names the root id. Sizes, counts, risk and flags are rolled up in one
        // pass over the flat list.
        return TreeAggregator.BuildScanTree(flat, 1, new SystemRiskClassifier(Win));
    }

    [Fact]
    public void QuickPreview_lists_top_level_with_file_sizes_and_unknown_folders()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            File.WriteAllBytes(Path.Combine(dir, "sub", "deep.bin"), new byte[50]);
            File.WriteAllBytes(Path.Combine(dir, "top.bin"), new byte[7]);

            // Only the top level is read. The subfolder is listed but not entered, so its 50 bytes
            // are left out and it is marked SubtreeUnknown.
            var root = QuickPreviewBuilder.Build(dir);

            Assert.Equal(dir, root.FullPath);
            Assert.Equal(["sub", "top.bin"], root.ChildNodes.Select(c => c.Name));
            Assert.True(root.ChildNodes[0].SubtreeUnknown);
            Assert.Equal(Path.Combine(dir, "top.bin"), root.ChildNodes[1].FullPath);
            Assert.Equal(7, root.SizeBytes);
            // The counts cover direct children only: one file (top.bin) and one folder (sub).
            Assert.Equal((1, 1), (root.DescendantFileCount, root.DescendantFolderCount));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void BuildScanTree_rolls_up_sizes_counts_risk_hard_links_and_unknowns()
    {
        var root = ScanTree();
        var data = root.ChildNodes.Single(c => c.Name == "data");
        var windows = root.ChildNodes.Single(c => c.Name == "Windows");

        Assert.Equal(15, data.SizeBytes);          // the hard link is not counted twice
        Assert.Equal(115, root.SizeBytes);         // the orphan stays detached
        Assert.Equal((3, 1), (data.DescendantFileCount, data.DescendantFolderCount));
        // The root has 4 files (k.dll, a.zip, b.txt, link.txt), because the hard link still counts
        // as a file. It has 4 folders: Windows, System32, data and pending.
        Assert.Equal((4, 4), (root.DescendantFileCount, root.DescendantFolderCount));
        // Risk works per path, not as a maximum over children. The drive root is Critical, Windows
        // is Protected, and k.dll under System32 is Critical again.
        Assert.Equal(RiskLevel.Critical, root.RiskLevel);
        Assert.Equal(RiskLevel.Protected, windows.RiskLevel);
        Assert.Equal(RiskLevel.Critical, windows.ChildNodes[0].ChildNodes[0].RiskLevel);
        Assert.Equal(@"C:\Windows\System32\k.dll", windows.ChildNodes[0].ChildNodes[0].FullPath);
        Assert.True(root.ContainsProtected);
        Assert.False(data.ContainsProtected);
        Assert.True(data.ContainsUnknown);
        Assert.True(root.ContainsUnknown);
        Assert.False(windows.ContainsUnknown);
        // Children in UI order: folders, then archives, then other files, bigger first.
        Assert.Equal(["pending", "a.zip", "b.txt", "link.txt"], data.ChildNodes.Select(c => c.Name));
    }

    /// <summary>
    /// Node 2 points to parent 1, but no node 1 exists, so building the tree has no root to attach
    /// to and throws.
    /// </summary>
    [Fact]
    public void Link_without_the_root_throws()
        => Assert.Throws<InvalidOperationException>(() => TreeAggregator.BuildTree([N(2, 1, "x", false)], 1));

    [Fact]
    public void Search_by_name_and_wildcard_and_largest_files()
    {
        var root = ScanTree();

        // Name search is a case-insensitive substring match, so "B.TX" finds b.txt only.
        var byName = TreeSearch.Find(root, "B.TX", 10);
        Assert.Equal(["b.txt"], byName.Items.Select(n => n.Name));

        // "*.t?t" matches b.txt and link.txt. With a limit of 1, TotalMatches still counts both,
        // while Items holds one and Truncated is set.
        var wild = TreeSearch.Find(root, "*.t?t", 1);
        Assert.Equal(2, wild.TotalMatches);
        Assert.True(wild.Truncated);
        Assert.Single(wild.Items);

        // A query of only whitespace matches nothing instead of matching everything.
        Assert.Empty(TreeSearch.Find(root, "  ", 10).Items);

        // Files by size: k.dll 100, a.zip 10, then b.txt 5. The hard link is skipped, so there are
        // 3 candidates in total.
        var largest = TreeSearch.LargestFiles(root, 2);
        Assert.Equal(["k.dll", "a.zip"], largest.Items.Select(n => n.Name));
        Assert.Equal(3, largest.TotalMatches);     // the hard link is left out
    }

    /// <summary>
    /// The pattern must match the whole name, without regard to case. * matches any run of
    /// characters, including none, and ? matches exactly one, so "*.tx" fails on "abc.txt" and
    /// "a?c" fails on "ab".
    /// </summary>
    [Theory]
    [InlineData("abc.TXT", "*.txt", true)]
    [InlineData("abc.txt", "a?c.*", true)]
    [InlineData("abc.txt", "*.tx", false)]
    [InlineData("abc", "abc*", true)]
    [InlineData("ab", "a?c", false)]
    public void Wildcard_rules(string text, string pattern, bool expected)
        => Assert.Equal(expected, TreeSearch.WildcardMatch(text, pattern));

    /// <summary>
    /// Some cases worth noting: Boot\BCD is Critical even on drive D:, and the Temp folder itself
    /// is Protected while files inside it are only Caution. C:\WindowsApps is not treated as being
    /// under C:\Windows. The \\?\ form and a UNC share root are both Critical. setup.exe is Caution
    /// in Downloads but Normal in Documents.
    /// </summary>
    [Theory]
    [InlineData(@"C:\", true, RiskLevel.Critical)]
    [InlineData(@"C:\pagefile.sys", false, RiskLevel.Critical)]
    [InlineData(@"D:\Boot\BCD", false, RiskLevel.Critical)]
    [InlineData(@"C:\Windows\WinSxS\x", true, RiskLevel.Critical)]
    [InlineData(@"C:\Users\me\NTUSER.DAT", false, RiskLevel.Critical)]
    [InlineData(@"C:\Users\me\AppData\Local\Temp", true, RiskLevel.Protected)]
    [InlineData(@"C:\Users\me\AppData\Local\Temp\x.log", false, RiskLevel.Caution)]
    [InlineData(@"C:\Windows\Temp\x", false, RiskLevel.Caution)]
    [InlineData(@"C:\Windows\notepad.exe", false, RiskLevel.Protected)]
    [InlineData(@"C:\WindowsApps\x", true, RiskLevel.Normal)]
    [InlineData(@"C:\Program Files\App\cache", true, RiskLevel.Protected)]
    [InlineData(@"E:\Games\Cache\x", false, RiskLevel.Caution)]
    [InlineData(@"C:\Users\Public\x.txt", false, RiskLevel.Protected)]
    [InlineData(@"C:\Users\me\Downloads\setup.exe", false, RiskLevel.Caution)]
    [InlineData(@"C:\Users\me\Documents\setup.exe", false, RiskLevel.Normal)]
    [InlineData(@"C:\Users\me\Documents\x.bak", false, RiskLevel.Caution)]
    [InlineData(@"\\?\C:\Windows\System32", true, RiskLevel.Critical)]
    [InlineData(@"\\server\share", true, RiskLevel.Critical)]
    public void Risk_levels_of_paths(string path, bool isDir, RiskLevel expected)
        => Assert.Equal(expected, new SystemRiskClassifier(Win).ClassifyPath(path, isDir));

    /// <summary>
    /// Calls counts invocations. Task.FromResult(run()) calls run before any task exists, so an
    /// exception thrown by run leaves ScanAsync directly, not through a faulted task.
    /// </summary>
    private sealed class Engine(string name, Func<ScanResult> run) : IScanEngine
    {
        public int Calls;
        public string Name => name;
        public Task<ScanResult> ScanAsync(string root, IProgress<ScanProgress> progress, CancellationToken ct)
        {
            Calls++;
            return Task.FromResult(run());
        }
    }

    private sealed class Sink : IProgress<ScanProgress>
    {
        public readonly List<ScanProgress> Seen = [];
        public void Report(ScanProgress value) => Seen.Add(value);
    }

    [Fact]
    public async Task Coordinator_restarts_on_the_fallback_and_reports_why()
    {
        var fast = new Engine("Fast", () => throw new InvalidOperationException("no driver"));
        var slow = new Engine("Slow", () => new ScanResult(N(1, 0, "r", true), [], [], TimeSpan.Zero, "Slow"));
        var sink = new Sink();

        // The third argument decides whether the fast engine may be tried for the given root. Here
        // it always says yes.
        var result = await new ScanCoordinator(fast, slow, _ => true).ScanAsync("r", sink, default);

        Assert.Equal((1, 1), (fast.Calls, slow.Calls));
        Assert.Equal("no driver", result.FallbackReason);
        Assert.Equal("Slow", result.EngineName);
        // The fallback produces exactly one progress report, and its message carries the fast
        // engine's error text.
        Assert.Contains("no driver", Assert.Single(sink.Seen).Message);
    }

    [Fact]
    public async Task Coordinator_skips_an_ineligible_fast_engine_and_passes_cancellation_on()
    {
        var fast = new Engine("Fast", () => throw new OperationCanceledException());
        var slow = new Engine("Slow", () => new ScanResult(null, [], [], TimeSpan.Zero, "Slow"));

        // The fast engine is not eligible, so it is never called. FallbackReason stays null
        // because nothing failed.
        var result = await new ScanCoordinator(fast, slow, _ => false).ScanAsync("r", null, default);
        Assert.Null(result.FallbackReason);
        Assert.Equal(0, fast.Calls);

        // Cancellation from the fast engine is passed on, not treated as a failure. The slow
        // engine's count stays at 1, from the call above.
        await Assert.ThrowsAsync<OperationCanceledException>(() => new ScanCoordinator(fast, slow, _ => true).ScanAsync("r", null, default));
        Assert.Equal(1, slow.Calls);
    }
}
