/*
 * The fallback engine, and the one "refresh branch" uses alone: a parallel walk of the folder tree
 * with System.IO. Workers take folders from a shared stack, list each once and push the subfolders
 * they find; reparse points (junctions, symlinks) are listed but not followed. Folders that cannot
 * be read go into Errors. The flat node list then goes through TreeAggregator, which links it,
 * classifies risk and rolls the sizes up.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using Cytezo.Core.Abstractions;
using Cytezo.Core.Models;
using Cytezo.Core.Scanning;

namespace Cytezo.Platform.Windows.Scanning;

/// <summary>
/// Builds the scan tree from a parallel listing. The scan root gets id 1 and the full scan path.
/// Each worker pops a folder and lists its direct entries. Every entry takes the next id from a
/// shared counter, with its folder's id as parent, and subfolders go back on the stack. A shared
/// pending count decides when the walk ends, since an empty stack alone can mean another worker is
/// still listing. After all workers return, cancellation is checked once more before the flat queue
/// is turned into the tree.
/// </summary>
public sealed class Win32DirectoryScanEngine : IScanEngine
{
    private const ulong RootId = 1;

    /// <summary>
    /// Lists one level only, because the workers do the recursion. AttributesToSkip None keeps
    /// hidden and system entries, and IgnoreInaccessible false makes an unreadable folder throw, so
    /// it is recorded in errors.
    /// </summary>
    private static readonly EnumerationOptions ListOnce = new()
    {
        IgnoreInaccessible = false,
        ReturnSpecialDirectories = false,
        RecurseSubdirectories = false,
        AttributesToSkip = FileAttributes.None
    };

    public string Name => "Win32";

    public Task<ScanResult> ScanAsync(string root, IProgress<ScanProgress>? progress, CancellationToken ct)
        => Task.Run(() => Scan(root, progress, ct), ct);

    private ScanResult Scan(string root, IProgress<ScanProgress>? progress, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        string full = Path.GetFullPath(root);
        DateTimeOffset modified;
        // If the root's write time cannot be read, it falls back to the Unix epoch instead of
        // failing the whole scan.
        try { modified = Directory.GetLastWriteTimeUtc(full); } catch { modified = DateTimeOffset.UnixEpoch; }
        var rootNode = new FileSystemNode(RootId, 0, QuickPreviewBuilder.DisplayNameOf(full), true, 0, 0, modified) { FullPath = full };

        var nodes = new ConcurrentQueue<FileSystemNode>();
        nodes.Enqueue(rootNode);
        var errors = new ConcurrentQueue<string>();
        var folders = new ConcurrentStack<(ulong Id, string Path)>();
        folders.Push((RootId, full));
        // Interlocked.Increment hands out 2, 3, 4 and so on, so ids stay unique across workers and
        // never collide with the root's 1.
        long nextId = (long)RootId;
        int pending = 1; // folders pushed and not yet listed
        var gate = new ProgressGate(TimeSpan.FromMilliseconds(200));

        void Work()
        {
            var spin = new SpinWait();
            while (!ct.IsCancellationRequested)
            {
                if (!folders.TryPop(out var dir))
                {
                    // An empty stack with pending above zero means another worker may still push
                    // subfolders, so this worker spins and retries instead of leaving.
                    if (Volatile.Read(ref pending) == 0) return;
                    spin.SpinOnce();
                    continue;
                }
                try
                {
                    foreach (FileSystemInfo info in new DirectoryInfo(dir.Path).EnumerateFileSystemInfos("*", ListOnce))
                    {
                        bool isDir = (info.Attributes & FileAttributes.Directory) != 0;
                        bool reparse = (info.Attributes & FileAttributes.ReparsePoint) != 0;
                        // Folders start at 0 here, and for files the length is passed as both the
                        // size and the allocated bytes.
                        long size = !isDir && info is FileInfo fi ? fi.Length : 0;
                        var node = new FileSystemNode((ulong)Interlocked.Increment(ref nextId), dir.Id, info.Name, isDir, size, size, info.LastWriteTimeUtc)
                        {
                            IsReparsePoint = reparse
                        };
                        nodes.Enqueue(node);
                        if (isDir && !reparse)
                        {
                            // Counted before the push, so no worker can see an empty stack with
                            // pending at zero while this folder is still waiting.
                            Interlocked.Increment(ref pending);
                            folders.Push((node.Id, info.FullName));
                        }
                    }
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
                {
                    errors.Enqueue($"{dir.Path}: {e.Message}");
                }
                finally
                {
                    // Runs even when listing fails. Without it, pending would never reach zero and
                    // the workers would spin until cancelled.
                    Interlocked.Decrement(ref pending);
                }
                if (progress is not null && gate.Due())
                    progress.Report(new ScanProgress(Name, nodes.Count, sw.Elapsed, dir.Path, "Đang quét thư mục…"));
            }
        }

        // Between 2 and 16 workers: one core gives 2, and 32 cores give 16.
        Task.WaitAll(Enumerable.Range(0, Math.Clamp(Environment.ProcessorCount, 2, 16)).Select(_ => Task.Run(Work)).ToArray());
        // Workers leave their loop on cancel without throwing, so the cancel surfaces here, before
        // a partial tree is built.
        ct.ThrowIfCancellationRequested();

        var flat = nodes.ToList();
        var tree = TreeAggregator.BuildScanTree(flat, RootId);
        return new ScanResult(tree, flat, errors.ToList(), sw.Elapsed, Name);
    }
}
