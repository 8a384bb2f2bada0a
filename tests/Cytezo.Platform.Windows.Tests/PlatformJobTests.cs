/*
 * These tests run against a real temporary folder. A full Win32 scan goes through the coordinator,
 * a fast engine that is forced but cannot load falls back, and cancellation is honoured.
 * WindowsFileOperationService is checked for rename, folder creation and permanent delete,
 * including name clashes, missing paths and symbolic links. Each test gets a new folder, which
 * Dispose removes.
 */
using System.IO;
using Cytezo.Core.Models;
using Cytezo.Core.Scanning;
using Cytezo.Platform.Windows.Operations;
using Cytezo.Platform.Windows.Scanning;

namespace Cytezo.Platform.Windows.Tests;

public sealed class PlatformJobTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test starts from an empty folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("cytezo").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// A negative byte count makes a directory. Any other value makes a file of that many zero
    /// bytes.
    /// </summary>
    private string Make(string relative, int bytes = -1)
    {
        string p = Path.Combine(_dir, relative);
        if (bytes < 0) Directory.CreateDirectory(p);
        else File.WriteAllBytes(p, new byte[bytes]);
        return p;
    }

    private sealed class Sink : IProgress<ScanProgress>
    {
        public readonly List<ScanProgress> Seen = [];
        /// <summary>
        /// The lock is there because scan progress may be reported from other threads.
        /// </summary>
        public void Report(ScanProgress value) { lock (Seen) Seen.Add(value); }
    }

    [Fact]
    public async Task Full_scan_through_the_coordinator_gives_the_Win32_tree()
    {
        Make("a");
        Make(Path.Combine("a", "b"));
        Make(Path.Combine("a", "b", "deep.bin"), 300);
        Make(Path.Combine("a", "one.zip"), 20);
        Make("top.txt", 5);
        Directory.CreateSymbolicLink(Path.Combine(_dir, "link"), Path.Combine(_dir, "a"));
        var sink = new Sink();

        // With no eligibility predicate, this scan ends on Win32 and has no fallback reason.
        var result = await new ScanCoordinator(new NativeNtfsScanEngine(), new Win32DirectoryScanEngine()).ScanAsync(_dir, sink, default);

        var root = result.Root!;
        Assert.Equal("Win32", result.EngineName);
        Assert.Null(result.FallbackReason);
        Assert.Empty(result.Errors);
        Assert.Equal(_dir, root.FullPath);
        // 325 = 300 + 20 + 5, and the symbolic link adds nothing. There are 7 nodes: the root, the
        // folders a, b and link, and 3 files.
        Assert.Equal(325, root.SizeBytes);
        Assert.Equal((3, 3), (root.DescendantFileCount, root.DescendantFolderCount));
        Assert.Equal(7, result.Nodes.Count);
        var a = root.ChildNodes.Single(c => c.Name == "a");
        Assert.Equal(320, a.SizeBytes);
        Assert.Equal(Path.Combine(_dir, "a", "b", "deep.bin"), a.ChildNodes[0].ChildNodes[0].FullPath);
        var link = root.ChildNodes.Single(c => c.Name == "link");
        Assert.True(link.IsReparsePoint);
        // The link is recorded as a reparse point but not followed, so the contents of a are not
        // counted twice.
        Assert.Equal(0, link.ChildCount);                 // not followed
        Assert.NotEmpty(sink.Seen);
        Assert.All(sink.Seen, p => Assert.Equal("Win32", p.Engine));
    }

    [Fact]
    public async Task Forced_fast_engine_without_native_library_falls_back_with_the_reason()
    {
        Make("f.bin", 10);
        var sink = new Sink();

        // Forcing eligibility makes the coordinator try the native engine. The fallback reason
        // must name the library it could not use.
        var result = await new ScanCoordinator(new NativeNtfsScanEngine(), new Win32DirectoryScanEngine(), _ => true).ScanAsync(_dir, sink, default);

        Assert.Equal("Win32", result.EngineName);
        Assert.Contains("Cytezo.Scanner.Native.dll", result.FallbackReason);
        Assert.Equal(10, result.Root!.SizeBytes);
        Assert.Contains(sink.Seen, p => p.Message!.Contains("chuyển sang Win32"));
    }

    [Fact]
    public async Task Win32_scan_stops_when_cancelled()
    {
        Make("x");
        using var cts = new CancellationTokenSource();
        // The token is cancelled before the scan starts.
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new Win32DirectoryScanEngine().ScanAsync(_dir, null, cts.Token));
    }

    /// <summary>
    /// Only FullPath, the name and the directory flag are filled in, which is all the operations
    /// below need.
    /// </summary>
    private static FileSystemNode Node(string path, bool dir)
        => new(1, 0, Path.GetFileName(path), dir, 0, 0, DateTimeOffset.UnixEpoch) { FullPath = path };

    [Fact]
    public async Task Rename_create_folder_and_delete_forever_on_real_files()
    {
        var ops = new WindowsFileOperationService();
        string file = Make("old.txt", 3);
        string dir = Make("tree");
        Make(Path.Combine("tree", "sub"));
        Make(Path.Combine("tree", "sub", "x.bin"), 4);
        Make(Path.Combine("tree", "y.bin"), 4);

        // RenameAsync takes only the new name and keeps the entry in the same folder.
        Assert.True((await ops.RenameAsync(Node(file, false), "new.txt", default)).Success);
        Assert.True(File.Exists(Path.Combine(_dir, "new.txt")));
        Assert.False(File.Exists(file));

        Assert.True((await ops.CreateFolderAsync(Node(_dir, true), "made", default)).Success);
        Assert.True(Directory.Exists(Path.Combine(_dir, "made")));

        // A non-empty tree is removed together with its contents.
        Assert.True((await ops.DeleteForeverAsync(Node(dir, true), default)).Success);
        Assert.False(Directory.Exists(dir));
        Assert.True((await ops.DeleteForeverAsync(Node(Path.Combine(_dir, "new.txt"), false), default)).Success);
        Assert.False(File.Exists(Path.Combine(_dir, "new.txt")));
    }

    [Fact]
    public async Task Operations_report_name_clashes_and_missing_paths_as_errors()
    {
        var ops = new WindowsFileOperationService();
        string a = Make("a.txt", 1);
        Make("b.txt", 1);
        Make("sub");
        string gone = Path.Combine(_dir, "gone");

        var clash = await ops.RenameAsync(Node(a, false), "b.txt", default);
        Assert.False(clash.Success);
        // On a name clash, the fixed message is returned and the original file is kept.
        Assert.Equal("Đã có mục cùng tên trong thư mục này.", clash.Error);
        Assert.True(File.Exists(a));
        Assert.False((await ops.CreateFolderAsync(Node(_dir, true), "sub", default)).Success);

        // The awaits in the array initializer run one after another, in the order listed.
        foreach (var r in new[]
        {
            await ops.RenameAsync(Node(gone, false), "z", default),
            await ops.DeleteForeverAsync(Node(gone, false), default),
            await ops.DeleteForeverAsync(Node(gone, true), default),
            await ops.CreateFolderAsync(Node(gone, true), "z", default)
        })
        {
            Assert.False(r.Success);
            Assert.False(string.IsNullOrEmpty(r.Error));
        }
        Assert.False(Directory.Exists(gone));             // creating inside a missing folder does not make it

        using var cts = new CancellationTokenSource();
        cts.Cancel();
        // With a pre-cancelled token, the result is Cancelled, not a failure, and the file stays.
        Assert.True((await ops.DeleteForeverAsync(Node(a, false), cts.Token)).Cancelled);
        Assert.True(File.Exists(a));
    }

    [Fact]
    public async Task Delete_forever_of_a_link_leaves_its_target()
    {
        // Deleting a folder that holds a symbolic link removes the link but not the target's
        // contents. Deleting a link directly removes only the link.
        string target = Make("target");
        Make(Path.Combine("target", "keep.bin"), 2);
        string holder = Make("holder");
        string link = Path.Combine(holder, "link");
        Directory.CreateSymbolicLink(link, target);
        var ops = new WindowsFileOperationService();

        Assert.True((await ops.DeleteForeverAsync(Node(holder, true), default)).Success);
        Assert.True(File.Exists(Path.Combine(target, "keep.bin")));
        string direct = Path.Combine(_dir, "direct");
        Directory.CreateSymbolicLink(direct, target);
        Assert.True((await ops.DeleteForeverAsync(Node(direct, true), default)).Success);
        Assert.False(Directory.Exists(direct));
        Assert.True(File.Exists(Path.Combine(target, "keep.bin")));
    }
}
