/*
 * These tests cover the rules applied before and around file operations. DeletePolicy decides
 * which nodes may be deleted, and FileNameRules validates new names. CsvExporter writes a tree as
 * quoted CSV rows in tree order. Nodes come from CoreJobTests.N through using static.
 */
using System.IO;
using Cytezo.Core.Models;
using Cytezo.Core.Operations;
using static Cytezo.Core.Tests.CoreJobTests;

namespace Cytezo.Core.Tests;

public class OperationRuleTests
{
    [Fact]
    public void Delete_policy_blocks_protected_unfilled_and_protected_holding_entries()
    {
        // A node fresh from N has no risk level set and can be deleted. Caution still allows
        // deletion, while Protected and Critical block it.
        var file = N(2, 1, "a.txt", false);
        Assert.True(DeletePolicy.CanDelete(file));
        file.RiskLevel = RiskLevel.Caution;
        Assert.Null(DeletePolicy.GetBlockReason(file));
        file.RiskLevel = RiskLevel.Protected;
        Assert.False(DeletePolicy.CanDelete(file));
        file.RiskLevel = RiskLevel.Critical;
        Assert.NotNull(DeletePolicy.GetBlockReason(file));

        var dir = N(3, 1, "d", true);
        dir.SubtreeUnknown = true;
        // A folder that was not fully scanned is blocked with its own reason, and that reason says
        // the scan is unfinished. ContainsUnknown and ContainsProtected each block deletion on
        // their own.
        Assert.Contains("chưa quét xong", DeletePolicy.GetBlockReason(dir));
        dir.SubtreeUnknown = false;
        dir.ContainsUnknown = true;
        Assert.False(DeletePolicy.CanDelete(dir));
        dir.ContainsUnknown = false;
        dir.ContainsProtected = true;
        Assert.False(DeletePolicy.CanDelete(dir));

        // This overload judges a bare RiskLevel with no node.
        Assert.True(DeletePolicy.CanDelete(RiskLevel.Caution));
        Assert.False(DeletePolicy.CanDelete(RiskLevel.Protected));
    }

    /// <summary>
    /// Device names are refused even with an extension (LPT1.txt), but only as exact stems, so
    /// "console" passes. Blank names, colons, control characters and a trailing dot are refused.
    /// </summary>
    [Theory]
    [InlineData("report.txt", true)]
    [InlineData("  ", false)]
    [InlineData("a:b", false)]
    [InlineData("a\tb", false)]
    [InlineData("name.", false)]
    [InlineData("con", false)]
    [InlineData("LPT1.txt", false)]
    [InlineData("console", true)]
    public void File_name_rules(string name, bool ok)
        => Assert.Equal(ok, FileNameRules.Validate(name) is null);

    [Fact]
    public void File_name_rules_refuse_over_255_characters()
        => Assert.NotNull(FileNameRules.Validate(new string('a', 256)));

    [Fact]
    public void Csv_export_writes_every_entry_in_tree_order_with_quoting()
    {
        var root = N(1, 0, "r", true, 20);
        root.FullPath = @"C:\r";
        var sub = N(2, 1, "s,1", true, 15);
        var inner = N(3, 2, "q\"x.txt", false, 15);
        var top = N(4, 1, "t.txt", false, 5);
        (sub.Parent, inner.Parent, top.Parent, sub.DescendantFileCount) = (root, sub, root, 1);
        root.Children.AddRange([sub, top]);
        sub.Children.Add(inner);
        var w = new StringWriter();
        long reported = -1;

        // The delegate supplies the type column. Progress receives the running row count, which
        // ends at 4.
        long rows = CsvExporter.Export(root, w, n => n.IsDirectory ? "Folder" : "Text", new SyncProgress(r => reported = r), default);

        var lines = w.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(4, rows);
        Assert.Equal(4, reported);
        // Five lines: one header and one row for each of the four entries.
        Assert.Equal(5, lines.Length);
        Assert.StartsWith("r,20,0,0,Folder,,1970-01-01 00:00:00,", lines[1]);
        // The percentage is the share of the parent's size: 15 of 20 gives 75.0, and inner gets
        // 100.0 (15 of 15). Fields with a comma are quoted, and embedded quotes are doubled.
        Assert.Equal("\"s,1\",15,1,0,Folder,75.0,1970-01-01 00:00:00,\"C:\\r\\s,1\"", lines[2]);
        // A file row leaves both count columns empty.
        Assert.StartsWith("\"q\"\"x.txt\",15,,,Text,100.0,", lines[3]);
        Assert.StartsWith("t.txt,5,", lines[4]);
    }

    private sealed class SyncProgress(Action<long> report) : IProgress<long>
    {
        public void Report(long value) => report(value);
    }
}
