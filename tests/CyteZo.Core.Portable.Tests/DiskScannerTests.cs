/*
 * Runs DiskScanner over a small temporary tree with known file sizes and one folder that has no
 * permissions, then checks totals, which children are kept, error counts and the last progress
 * report. It also checks cancellation and a missing root. Dispose reopens every subfolder before
 * the recursive delete, because the locked folder would otherwise stop it.
 */
using System.Runtime.InteropServices;
using CyteZo.Core.Models;
using CyteZo.Core.Services;

namespace CyteZo.Core.Portable.Tests;

public sealed class DiskScannerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("cytezo-scan-").FullName;

    public void Dispose()
    {
        foreach (var d in Directory.GetDirectories(_dir, "*", SearchOption.AllDirectories))
            File.SetUnixFileMode(d, (UnixFileMode)0b111_101_101);
        Directory.Delete(_dir, true);
    }

    private void Write(string rel, int bytes)
    {
        string p = Path.Combine(_dir, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        File.WriteAllBytes(p, new byte[bytes]);
    }

    [DllImport("libc")] private static extern int setfsuid(int uid);

    // As root an unreadable folder is still readable: the scan then runs on a thread whose
    // file-system uid is nobody's (setfsuid is per thread on Linux).
    private static T AsUnprivileged<T>(Func<T> work)
    {
        if (Environment.UserName != "root") return work();
        T result = default!;
        Exception? error = null;
        // The worker thread hands back its result and any exception. Join makes both visible here,
        // and the exception is rethrown so xUnit reports it. Callers who are not root run the work
        // inline, because the locked folder is already unreadable to them.
        var t = new Thread(() =>
        {
            setfsuid(65534);
            try { result = work(); } catch (Exception ex) { error = ex; }
            finally { setfsuid(0); }
        });
        t.Start();
        t.Join();
        if (error != null) throw error;
        return result;
    }

    [Fact]
    public void Scan_with_minimum_counts_everything_keeps_only_big_items_and_counts_locked_folders()
    {
        Write("big.bin", 5000);
        Write("small.txt", 10);
        Write("docs/a.bin", 3000);
        Write("docs/b.txt", 20);
        Write("tiny/c.txt", 30);
        // On Unix, CreateTempSubdirectory gives access only to the owner. Opening the root lets
        // the unprivileged scan enter it, so the locked folder is the only one that fails.
        File.SetUnixFileMode(_dir, (UnixFileMode)0b111_101_101);
        Directory.CreateDirectory(Path.Combine(_dir, "docs", "locked"));
        File.SetUnixFileMode(Path.Combine(_dir, "docs", "locked"), UnixFileMode.None);
        var reports = new List<ScanProgress>();

        FSItem root = AsUnprivileged(() => new DiskScanner().Scan(_dir, CancellationToken.None, reports.Add, 1000));

        // 5000 + 10 + 3000 + 20 + 30 = 8060. Items under the 1000-byte minimum are dropped from
        // Children but still count in every total.
        Assert.Equal(8060, root.SizeBytes);
        Assert.Equal(ScanState.Scanned, root.State);
        Assert.Equal(new[] { "big.bin", "docs" }, root.Children.Select(c => c.Name));   // by size, small ones out
        FSItem docs = root.Children[1];
        Assert.Equal(3020, docs.SizeBytes);
        Assert.Equal(new[] { "a.bin" }, docs.Children.Select(c => c.Name));
        // The unreadable folder adds one error to docs, and that same single error shows in the
        // root's count.
        Assert.Equal(1, docs.ErrorCount);
        Assert.Equal(1, root.ErrorCount);
        Assert.Equal(docs.TotalChildCount, docs.ScannedChildCount);

        ScanProgress last = reports[^1];
        Assert.Same(root, last.RootItem);
        Assert.Equal((5L, 3L, 8060L, 1), (last.FileCount, last.DirectoryCount, last.TotalBytes, last.Errors));
    }

    [Fact]
    public void Scan_stops_on_the_token_and_refuses_a_missing_folder()
    {
        Write("a/b/c.bin", 10);
        using var cts = new CancellationTokenSource();
        cts.Cancel();
        // The token is cancelled before Scan starts. ThrowsAny also accepts subclasses such as
        // TaskCanceledException.
        Assert.ThrowsAny<OperationCanceledException>(() => new DiskScanner().Scan(_dir, cts.Token, null, 0));
        Assert.Throws<DirectoryNotFoundException>(() => new DiskScanner().Scan(Path.Combine(_dir, "nope"), CancellationToken.None, null, 0));
    }
}
