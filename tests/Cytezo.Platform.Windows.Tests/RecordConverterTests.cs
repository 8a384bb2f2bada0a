/*
 * These tests build a fake native record batch: an FsRecordV2 array plus one character buffer
 * holding every name. NativeRecordConverter.Convert turns it into a batch for a given scan root,
 * and BuildTree turns the batch into a node tree. The lookup delegate passed to BuildTree supplies
 * sizes for records flagged FlagSizeUnknown. Bad names, failed lookups and unsupported roots are
 * also checked.
 */
using Cytezo.Core.Models;
using Cytezo.Platform.Windows.Scanning;
using static Cytezo.Platform.Windows.Native.NativeScannerInterop;

namespace Cytezo.Platform.Windows.Tests;

public class RecordConverterTests
{
    // C:\ (5) { Users (40) { me (41) { a.txt 100, big.iso (size unknown), hl.txt (hard link) 100, jn (junction) } }, pagefile.sys 7 }
    private static unsafe NativeRecordBatch Convert(string rootPath)
    {
        (ulong Id, ulong Parent, string Name, ulong Size, uint Flags)[] items =
        [
            (5, 5, ".", 0, FlagDirectory), (40, 5, "Users", 0, FlagDirectory), (41, 40, "me", 0, FlagDirectory),
            (42, 41, "a.txt", 100, 0), (43, 41, "big.iso", 0, FlagSizeUnknown), (44, 41, "hl.txt", 100, FlagHardLink),
            (45, 41, "jn", 0, FlagDirectory | FlagReparse), (46, 5, "pagefile.sys", 7, 0), (47, 41, "bad", 1, 0)
        ];
        // Record 5 is its own parent, which marks it as the volume root.
        var records = new FsRecordV2[items.Length];
        // All names are stored back to back. Each record points into this buffer with an offset
        // and a length counted in characters.
        string names = "";
        for (int i = 0; i < items.Length; i++)
        {
            var (id, parent, name, size, flags) = items[i];
            records[i] = new FsRecordV2
            {
                id = id, parent_id = parent, size_bytes = size, allocated_bytes = size, flags = flags,
                modified_filetime = new DateTime(2024, 1, 2, 0, 0, 0, DateTimeKind.Utc).ToFileTimeUtc(),
                name_offset = name == "bad" ? 1000UL : (ulong)names.Length, name_length = (uint)name.Length
            };
            names += name;
        }
        // Pinning keeps both arrays in place while Convert reads them through pointers.
        fixed (FsRecordV2* r = records)
        fixed (char* n = names)
            return NativeRecordConverter.Convert(r, (ulong)records.Length, n, (ulong)names.Length, rootPath, @"C:\", default);
    }

    [Fact]
    public void Records_become_a_tree_under_the_scan_root_with_looked_up_sizes()
    {
        var batch = Convert(@"C:\Users\me");
        var asked = new List<string>();

        // Only big.iso is looked up. The lock keeps the list consistent if lookups run in
        // parallel.
        var root = NativeRecordConverter.BuildTree(batch, default, p => { lock (asked) asked.Add(p); return (500, 512); });

        Assert.Equal(41UL, batch.RootId);
        Assert.Equal(@"C:\Users\me", root.FullPath);
        Assert.Single(batch.Errors);                      // the name outside the name buffer
        Assert.Equal([@"C:\Users\me\big.iso"], asked);
        // 600 = a.txt 100 + big.iso 500, and hl.txt is skipped. Allocated bytes are 100 + 512 =
        // 612. The 3 files are a.txt, big.iso and hl.txt, and the 1 folder is jn.
        Assert.Equal(600, root.SizeBytes);                // the hard link is not counted twice
        Assert.Equal(612, root.AllocatedBytes);
        Assert.Equal((3, 1), (root.DescendantFileCount, root.DescendantFolderCount));
        var byName = root.ChildNodes.ToDictionary(c => c.Name);
        Assert.True(byName["hl.txt"].IsHardLink);
        Assert.True(byName["jn"].IsReparsePoint && byName["jn"].IsDirectory);
        Assert.Equal(new DateTimeOffset(2024, 1, 2, 0, 0, 0, TimeSpan.Zero), byName["a.txt"].ModifiedUtc);
        Assert.Null(root.Parent);
    }

    [Fact]
    public void Volume_root_scan_names_the_drive_and_records_failed_lookups()
    {
        var batch = Convert(@"C:\");

        // The lookup returns null for every path, so big.iso adds 0 and its path is recorded as an
        // error. 107 = a.txt 100 + pagefile.sys 7.
        var root = NativeRecordConverter.BuildTree(batch, default, _ => null);

        Assert.Equal(@"C:\", root.Name);
        Assert.Equal(RiskLevel.Critical, root.RiskLevel);
        Assert.Equal(107, root.SizeBytes);
        Assert.Contains(batch.Errors, e => e.Contains(@"C:\Users\me\big.iso"));
    }

    [Fact]
    public void Missing_root_folder_and_a_junction_root_fail_so_the_coordinator_falls_back()
    {
        // A root path that matches no record throws, and so does a junction used as the root. The
        // exception types differ.
        Assert.Throws<InvalidOperationException>(() => Convert(@"C:\Users\nobody"));
        Assert.Throws<NotSupportedException>(() => NativeRecordConverter.BuildTree(Convert(@"C:\Users\me\jn"), default, null));
    }
}
