/*
 * The running half of the fast NTFS engine: the native call with its cancel flag and progress
 * block, polled for progress while it runs, and the conversion of its records into nodes under
 * the scan root. One unmanaged block holds the cancel flag (offset 0), the progress block
 * (ProgressOffset) and the result (ResultOffset). A native call that does not stop soon after a
 * cancel is left to finish on its own; it frees the block when it does, and the next scan waits
 * for it first.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Cytezo.Core.Abstractions;
using Cytezo.Core.Models;
using Cytezo.Platform.Windows.Disk;
using Cytezo.Platform.Windows.Native;
using static Cytezo.Platform.Windows.Native.NativeScannerInterop;

namespace Cytezo.Platform.Windows.Scanning;

public sealed partial class NativeNtfsScanEngine
{
    private unsafe ScanResult Scan(string root, IProgress<ScanProgress>? progress, CancellationToken ct)
    {
        EnsureAbi();
        var sw = Stopwatch.StartNew();
        string full = LongPath(Path.GetFullPath(root));
        string driveRoot = VolumePath.RootOf(full);
        if (_abandoned is { IsCompleted: false } previous) previous.Wait(ct);

        nint block = (nint)NativeMemory.AllocZeroed(BlockSize);
        var scanProgress = (FsScanProgress*)(block + ProgressOffset);
        string volume = VolumePath.DeviceOf(driveRoot);
        var native = Task.Run(() => NativeScannerInterop.Scan(volume, block, block + ProgressOffset, block + ResultOffset));
        bool abandoned = false;
        try
        {
            var gate = new ProgressGate(TimeSpan.FromMilliseconds(200));
            using (ct.Register(() => Volatile.Write(ref *(int*)block, 1)))
            {
                while (!Finished(native, 50))
                {
                    if (gate.Due()) ReportNativeProgress(progress, scanProgress, sw, full);
                    if (ct.IsCancellationRequested && !Finished(native, 2000))
                    {
                        abandoned = true;
                        _abandoned = FreeWhenDone(native, block);
                        ct.ThrowIfCancellationRequested();
                    }
                }
            }

            int rc = native.GetAwaiter().GetResult();
            try
            {
                ct.ThrowIfCancellationRequested();
                if (rc != RcOk)
                    throw new InvalidOperationException($"Cytezo.Scanner.Native.dll lỗi {rc}: {Marshal.PtrToStringUni(LastError())}");
                ReportNativeProgress(progress, scanProgress, sw, full);
                var batch = NativeRecordConverter.Convert((FsScanResult*)(block + ResultOffset), full, driveRoot, ct);
                var tree = NativeRecordConverter.BuildTree(batch, ct, StatFile);
                return new ScanResult(tree, Subtree(tree), batch.Errors, sw.Elapsed, Name);
            }
            finally
            {
                if (rc == RcOk) Free(block + ResultOffset);
            }
        }
        finally
        {
            // A failure while the native call still runs must not free the block under it.
            if (!abandoned && native.IsCompleted) NativeMemory.Free((void*)block);
            else if (!abandoned) _abandoned = FreeWhenDone(native, block);
        }
    }

    private static unsafe Task FreeWhenDone(Task<int> native, nint block) => native.ContinueWith(t =>
    {
        if (t.IsCompletedSuccessfully && t.Result == RcOk) Free(block + ResultOffset);
        NativeMemory.Free((void*)block);
    }, TaskScheduler.Default);

    /// <summary>The nodes under the scan root: the records of the rest of the volume are not part of the result.</summary>
    private static List<FileSystemNode> Subtree(FileSystemNode root)
    {
        var nodes = new List<FileSystemNode>();
        var stack = new Stack<FileSystemNode>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            FileSystemNode n = stack.Pop();
            nodes.Add(n);
            foreach (FileSystemNode c in n.ChildNodes) stack.Push(c);
        }
        return nodes;
    }

    /// <summary>Waits up to <paramref name="ms"/>; a faulted call counts as finished and throws when its result is read.</summary>
    private static bool Finished(Task task, int ms)
    {
        try { return task.Wait(ms); }
        catch (AggregateException) { return true; }
    }
}

internal static partial class NativeRecordConverter
{
    /// <summary>
    /// Turns the records of the whole volume into nodes. The scan root is found by walking its folder
    /// names down from the volume root; it gets its explicit path. Files whose size the library did not
    /// know go into SizeUnknown for BuildTree to look up.
    /// </summary>
    internal static unsafe NativeRecordBatch Convert(FsRecordV2* records, ulong count, char* names, ulong namesLength,
        string rootPath, string driveRoot, CancellationToken ct)
    {
        ulong rootId = VolumeRootId;
        foreach (string component in VolumePath.ComponentsBelow(rootPath, driveRoot))
        {
            ulong parent = rootId;
            rootId = 0;
            for (ulong i = 0; i < count; i++)
            {
                ref readonly FsRecordV2 r = ref records[i];
                if (r.parent_id == parent && (r.flags & FlagDirectory) != 0 && NameEquals(r, names, namesLength, component))
                {
                    rootId = r.id;
                    break;
                }
            }
            if (rootId == 0)
                throw new InvalidOperationException($"Không tìm thấy \"{component}\" của {rootPath} trong bảng MFT.");
        }

        var nodes = new List<FileSystemNode>(checked((int)count));
        var sizeUnknown = new List<FileSystemNode>();
        var errors = new List<string>();
        FileSystemNode? root = null;
        bool rootIsReparse = false;
        for (ulong i = 0; i < count; i++)
        {
            if ((i & 0xFFFF) == 0) ct.ThrowIfCancellationRequested();
            ref readonly FsRecordV2 r = ref records[i];
            if (r.name_offset + r.name_length > namesLength)
            {
                errors.Add($"Bản ghi MFT {r.id} có tên nằm ngoài vùng tên.");
                continue;
            }
            bool isDir = (r.flags & FlagDirectory) != 0;
            bool isRoot = r.id == rootId;
            string name = isRoot && rootId == VolumeRootId ? driveRoot : new string(names + r.name_offset, 0, (int)r.name_length);
            var node = new FileSystemNode(r.id, r.parent_id, name, isDir, ToLong(r.size_bytes), ToLong(r.allocated_bytes), FromFileTime(r.modified_filetime))
            {
                IsReparsePoint = (r.flags & FlagReparse) != 0,
                IsHardLink = (r.flags & FlagHardLink) != 0
            };
            if (isRoot)
            {
                node.FullPath = rootPath;
                root = node;
                rootIsReparse = node.IsReparsePoint;
            }
            if (!isDir && (r.flags & FlagSizeUnknown) != 0) sizeUnknown.Add(node);
            nodes.Add(node);
        }

        var batch = new NativeRecordBatch
        {
            Nodes = nodes,
            RootId = rootId,
            Root = root ?? throw new InvalidOperationException($"Không tìm thấy thư mục gốc {rootPath} trong bảng MFT."),
            RootIsReparsePoint = rootIsReparse,
            SizeUnknown = sizeUnknown
        };
        batch.Errors.AddRange(errors);
        return batch;
    }
}
