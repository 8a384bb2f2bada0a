using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using CyteZo.Core.Models;

namespace CyteZo.Core.Services;

/// <summary>
/// Walks a folder and builds the <see cref="FSItem"/> tree while it goes. A node's Children and
/// SizeBytes change only under <c>lock (node)</c>, so the UI can snapshot the live tree at any time.
///
/// <para>Items smaller than the minimum are left out of the tree; their bytes still count in
/// every parent. Folders that cannot be read are marked <see cref="ScanState.Error"/> and counted.
/// Symbolic links and other reparse points are not followed.</para>
/// </summary>
public sealed class DiskScanner
{
    private static readonly TimeSpan ReportInterval = TimeSpan.FromMilliseconds(100);

    private readonly Stopwatch _sinceReport = new();
    private Action<ScanProgress>? _onProgress;
    private FSItem? _root;
    private long _files;
    private long _directories;
    private int _errors;
    private string _currentPath = string.Empty;

    /// <summary>
    /// Scans <paramref name="path"/> and returns its tree, sorted by size. Throws when the folder
    /// itself cannot be read, and <see cref="OperationCanceledException"/> when cancelled.
    /// </summary>
    public FSItem Scan(string path, CancellationToken token, Action<ScanProgress>? onProgress = null, long minItemBytes = 0)
    {
        var dir = new DirectoryInfo(path);
        if (!dir.Exists)
        {
            throw new DirectoryNotFoundException($"Folder not found: {path}");
        }

        string fullPath = Path.TrimEndingDirectorySeparator(dir.FullName);
        _onProgress = onProgress;
        _root = new FSItem
        {
            Name = dir.Name,
            FullPath = fullPath,
            IsDirectory = true,
            State = ScanState.Scanning
        };

        var ancestors = new List<FSItem>();
        // The root itself must be readable; below it, unreadable folders are counted instead.
        var entries = new List<FileSystemInfo>(dir.EnumerateFileSystemInfos());
        Report(force: true);
        ScanDirectory(_root, entries, ancestors, token, minItemBytes);

        SortBySize(_root);
        Report(force: true);
        return _root;
    }

    // As SortChildrenBySizeRecursive, but under each node's lock: the UI may still be snapshotting.
    private static void SortBySize(FSItem node)
    {
        lock (node)
        {
            node.Children.Sort(FSItem.BySizeDesc);
        }
        foreach (FSItem child in node.Children)
        {
            SortBySize(child);
        }
    }

    private void ScanDirectory(FSItem node, List<FileSystemInfo> entries, List<FSItem> ancestors, CancellationToken token, long minItemBytes)
    {
        node.TotalChildCount = entries.Count;
        ancestors.Add(node);

        foreach (FileSystemInfo entry in entries)
        {
            token.ThrowIfCancellationRequested();

            if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                node.ScannedChildCount++;
                continue;
            }

            if (entry is FileInfo file)
            {
                long length;
                try
                {
                    length = file.Length;
                }
                catch (IOException)
                {
                    length = 0; // vanished while scanning
                }

                _files++;
                if (length >= minItemBytes)
                {
                    var item = new FSItem { Name = file.Name, FullPath = file.FullName, SizeBytes = length, State = ScanState.Scanned };
                    lock (node)
                    {
                        node.Children.Add(item);
                    }
                }
                AddSize(ancestors, length);
            }
            else if (entry is DirectoryInfo sub)
            {
                _directories++;
                _currentPath = sub.FullName;
                var child = new FSItem { Name = sub.Name, FullPath = sub.FullName, IsDirectory = true, State = ScanState.Scanning };
                lock (node)
                {
                    node.Children.Add(child);
                }

                List<FileSystemInfo>? subEntries = null;
                try
                {
                    subEntries = new List<FileSystemInfo>(sub.EnumerateFileSystemInfos());
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
                {
                    child.State = ScanState.Error;
                    _errors++;
                    child.ErrorCount = 1;
                    foreach (FSItem a in ancestors)
                    {
                        a.ErrorCount++;
                    }
                }

                if (subEntries != null)
                {
                    ScanDirectory(child, subEntries, ancestors, token, minItemBytes);
                }

                if (child.SizeBytes < minItemBytes)
                {
                    lock (node)
                    {
                        node.Children.Remove(child);
                    }
                }
            }

            node.ScannedChildCount++;
            Report(force: false);
        }

        ancestors.RemoveAt(ancestors.Count - 1);
        node.State = ScanState.Scanned;
    }

    private static void AddSize(List<FSItem> ancestors, long length)
    {
        if (length == 0)
        {
            return;
        }

        foreach (FSItem a in ancestors)
        {
            lock (a)
            {
                a.SizeBytes += length;
            }
        }
    }

    private void Report(bool force)
    {
        if (_onProgress == null || (!force && _sinceReport.IsRunning && _sinceReport.Elapsed < ReportInterval))
        {
            return;
        }

        _sinceReport.Restart();
        long total;
        lock (_root!)
        {
            total = _root.SizeBytes;
        }

        _onProgress(new ScanProgress
        {
            FileCount = _files,
            DirectoryCount = _directories,
            TotalBytes = total,
            Errors = _errors,
            CurrentPath = _currentPath,
            RootItem = _root
        });
    }
}
