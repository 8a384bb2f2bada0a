/*
 * Runs the fast NTFS scan through a native library and turns its output into a folder-size tree.
 * The scan runs on a thread-pool task. While it runs, progress is read from a native progress
 * block that the library updates concurrently and is reported in phases. Native records are
 * converted into nodes, and BuildTree then links them under the scan root and fills in missing
 * file sizes with a stat callback. Risk classification and size aggregation run last, so totals
 * include the filled-in sizes. A one-time ABI check turns native loading failures into
 * InvalidOperationException.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using Cytezo.Core.Abstractions;
using Cytezo.Core.Models;
using Cytezo.Core.Scanning;
using Cytezo.Platform.Windows.Disk;
using Cytezo.Platform.Windows.Native;
using static Cytezo.Platform.Windows.Native.NativeScannerInterop;

namespace Cytezo.Platform.Windows.Scanning;

/// <summary>
/// Quét bảng MFT bằng thư viện C++.
/// </summary>
public sealed partial class NativeNtfsScanEngine : IScanEngine
{
    private const int BlockSize = 64;
    private const int ProgressOffset = 8;
    private const int ResultOffset = 32;
    private static Task? _abandoned;
    /// <summary>
    /// Once set, EnsureAbi skips the native version query on later scans.
    /// </summary>
    private static bool _abiChecked;

    public string Name => "Fast NTFS";

    /// <summary>
    /// If ct is already cancelled, the task is cancelled without running Scan.
    /// </summary>
    public Task<ScanResult> ScanAsync(string root, IProgress<ScanProgress>? progress, CancellationToken ct)
        => Task.Run(() => Scan(root, progress, ct), ct);

    // Đọc trạng thái tiến trình từ C++.
    private static unsafe void ReportNativeProgress(
        IProgress<ScanProgress>? progress,
        FsScanProgress* p,
        Stopwatch sw,
        string root)
    {
        if (progress is null) return;
        // The native side writes these fields while the scan runs, so each is read with Volatile.
        var phase = Volatile.Read(in p->phase);
        var processed = (long)Volatile.Read(in p->processed);
        var total = (long)Volatile.Read(in p->total);
        switch (phase)
        {
            case 0: progress.Report(new("Fast NTFS", 0, sw.Elapsed, root, "Đang mở ổ đĩa…")); break;
            // In phase 1, processed is a byte count shown in MB, e.g. 524288000 is shown as "500
            // MB".
            case 1:
                progress.Report(new("Fast NTFS", 0, sw.Elapsed, root,
                    processed > 0 ? $"Đang đọc bảng MFT… {processed / 1048576.0:N0} MB" : "Đang đọc bảng MFT…"));
                break;
            // Later phases report a fraction clamped to 0..1, e.g. 150 of 100 reports 1. A total
            // of zero or less reports null, which means the progress is unknown.
            default:
                progress.Report(new("Fast NTFS", processed, sw.Elapsed, root, "Đang phân tích MFT…",
                    total <= 0 ? null : Math.Clamp((double)processed / total, 0, 1)));
                break;
        }
    }

    // Lấy kích thước file qua FileInfo khi cần.
    private static (long Size, long Allocated)? StatFile(string path)
    {
        try
        {
            var fi = new FileInfo(path);
            // Allocated size is taken as the logical length. A missing file or any exception
            // returns null, and BuildTree records that as an error.
            return fi.Exists ? (fi.Length, fi.Length) : null;
        }
        catch { return null; }
    }

    // Đường dẫn có thể chứa tên 8.3; đổi sang đường dẫn dài.
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetLongPathNameW(string shortPath, [Out] char[] longPath, uint bufferLength);

    private static string LongPath(string path)
    {
        var buffer = new char[32768];
        // GetLongPathNameW returns 0 on failure, or the required size when the buffer is too
        // small; both cases keep the input path.
        var written = GetLongPathNameW(path, buffer, (uint)buffer.Length);
        return written > 0 && written < buffer.Length ? new(buffer, 0, (int)written) : path;
    }

    private static void EnsureAbi()
    {
        if (_abiChecked) return;
        uint abi;
        try { abi = AbiVersion(); }
        catch (DllNotFoundException e) { throw new InvalidOperationException("Không tải được Cytezo.Scanner.Native.dll: " + e.Message, e); }
        catch (EntryPointNotFoundException e) { throw new InvalidOperationException("Cytezo.Scanner.Native.dll là bản cũ, không tương thích.", e); }
        catch (BadImageFormatException e) { throw new InvalidOperationException("Cytezo.Scanner.Native.dll không phải bản x64 hợp lệ.", e); }
        // Only ABI version 2 is accepted; any other value fails before _abiChecked is set, so the
        // next call checks again.
        if (abi != ExpectedAbiVersion) throw new InvalidOperationException($"Cytezo.Scanner.Native.dll ABI {abi} không khớp (cần 2).");
        _abiChecked = true;
    }
}

/// <summary>
/// Carries converted nodes, the root id and node, whether the root is a reparse point, the files
/// whose size must be looked up, and the errors collected while building.
/// </summary>
internal sealed class NativeRecordBatch
{
    public required List<FileSystemNode> Nodes { get; init; }
    public List<string> Errors { get; } = [];
    public required ulong RootId { get; init; }
    public required FileSystemNode Root { get; init; }
    public required bool RootIsReparsePoint { get; init; }
    public required List<FileSystemNode> SizeUnknown { get; init; }
}

internal static partial class NativeRecordConverter
{
    // C++ dùng 0 là ID nội bộ của file $MFT. Phần gốc của ổ là record 5.
    internal const ulong VolumeRootId = 5;

    // Đổi binary record thành tên file và quan hệ thư mục-cha.
    internal static unsafe NativeRecordBatch Convert(FsScanResult* result, string rootPath, string driveRoot, CancellationToken ct)
        => Convert((FsRecordV2*)result->records, result->count, (char*)result->names, result->names_length, rootPath, driveRoot, ct);

    // Dựng cây từ các node, bổ sung dung lượng còn thiếu rồi tổng hợp.
    internal static FileSystemNode BuildTree(NativeRecordBatch batch, CancellationToken ct,
        Func<string, (long Size, long Allocated)?>? stat)
    {
        var root = TreeAggregator.Link(batch.Nodes, batch.RootId);
        // A reparse-point root that is not the volume root and links no children fails with
        // NotSupportedException, which points the user to the Win32 scanner.
        if (batch.RootIsReparsePoint && batch.RootId != VolumeRootId && root.ChildCount == 0)
            throw new NotSupportedException("Thư mục gốc là liên kết (junction/symlink) — dùng trình quét Win32.");
        ct.ThrowIfCancellationRequested();
        // Dùng chung token hủy, tối đa 8 luồng song song.
        if (stat is not null && batch.SizeUnknown.Count > 0)
        {
            var failed = new ConcurrentQueue<string>();
            // Only files still reachable from the root are looked up, and the list is materialised
            // first. Cancelling ct makes Parallel.ForEach throw OperationCanceledException.
            Parallel.ForEach(batch.SizeUnknown.Where(f => IsAttached(f, root)).ToList(),
                new ParallelOptions { MaxDegreeOfParallelism = 8, CancellationToken = ct }, file =>
            {
                var path = file.FullPath;
                if (stat(path) is { } s) { file.SizeBytes = s.Size; file.AllocatedBytes = s.Allocated; }
                else failed.Enqueue("Không đọc được dung lượng: " + path);
            });
            // Failures are gathered in a concurrent queue and added to the Errors list only after
            // the parallel loop ends, because List is not written to from several threads.
            batch.Errors.AddRange(failed);
        }
        ct.ThrowIfCancellationRequested();
        TreeAggregator.ClassifyRisk(root, null);
        // Aggregation comes after the size fill, so folder totals include looked-up sizes.
        TreeAggregator.Aggregate(root);
        return root;
    }

    private static bool IsAttached(FileSystemNode n, FileSystemNode root)
    {
        // Walks the parent chain up to the root, so the cost grows with the node's depth.
        for (var x = n; x is not null; x = x.Parent) if (ReferenceEquals(x, root)) return true;
        return false;
    }

    // Không tạo string tạm cho từng tên.
    private static unsafe bool NameEquals(in FsRecordV2 r, char* names, ulong namesLength, string component)
    {
        // Lengths are compared first, and a name that would reach past the name buffer is
        // rejected, e.g. offset 10 with length 5 in a 14-character buffer returns false.
        if (r.name_length != component.Length || r.name_offset + r.name_length > namesLength) return false;
        return new ReadOnlySpan<char>(names + r.name_offset, (int)r.name_length)
            .Equals(component, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Values above long.MaxValue are clamped to it instead of wrapping negative.
    /// </summary>
    private static long ToLong(ulong v) => v <= long.MaxValue ? (long)v : long.MaxValue;

    internal static DateTimeOffset FromFileTime(long ft)
    {
        // Zero, negative or out-of-range file times, and any conversion error, return the Unix
        // epoch.
        if (ft <= 0 || ft > DateTime.MaxValue.ToFileTimeUtc()) return DateTimeOffset.UnixEpoch;
        try { return new DateTimeOffset(DateTime.FromFileTimeUtc(ft)); }
        catch { return DateTimeOffset.UnixEpoch; }
    }
}
