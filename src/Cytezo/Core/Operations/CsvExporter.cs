/*
 * Writes a scanned tree as CSV, one row per entry, parents before their children in the tree's
 * order, with the grid's columns. The type text comes from the caller. Returns the row count.
 */
using System.Globalization;
using System.IO;
using Cytezo.Core.Models;

namespace Cytezo.Core.Operations;

public static class CsvExporter
{
    private const string Header = "Name,Size (bytes),Files,Folders,File type,% of parent,Last modified (UTC),Path";

    public static long Export(FileSystemNode root, TextWriter writer, Func<FileSystemNode, string> typeName,
        IProgress<long>? progress, CancellationToken ct)
    {
        var inv = CultureInfo.InvariantCulture;
        writer.WriteLine(Header);
        long rows = 0;
        var stack = new Stack<FileSystemNode>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            FileSystemNode n = stack.Pop();
            long parentSize = n.Parent?.SizeBytes ?? 0;
            string percent = parentSize > 0 ? (100.0 * Math.Max(0, n.SizeBytes) / parentSize).ToString("0.0", inv) : string.Empty;
            writer.Write(Field(n.Name)); writer.Write(',');
            writer.Write(n.SizeBytes.ToString(inv)); writer.Write(',');
            writer.Write(n.IsDirectory ? n.DescendantFileCount.ToString(inv) : string.Empty); writer.Write(',');
            writer.Write(n.IsDirectory ? n.DescendantFolderCount.ToString(inv) : string.Empty); writer.Write(',');
            writer.Write(Field(typeName(n))); writer.Write(',');
            writer.Write(percent); writer.Write(',');
            writer.Write(n.ModifiedUtc.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss", inv)); writer.Write(',');
            writer.WriteLine(Field(n.FullPath));

            if ((++rows & 4095) == 0)
            {
                ct.ThrowIfCancellationRequested();
                progress?.Report(rows);
            }
            // Pushed in reverse so they come out in the tree's order.
            for (int i = n.ChildCount - 1; i >= 0; i--)
                stack.Push(n.ChildNodes[i]);
        }
        progress?.Report(rows);
        return rows;
    }

    /// <summary>Quotes a field holding a comma, quote or line break, doubling its quotes.</summary>
    private static string Field(string s)
        => s.IndexOfAny([',', '"', '\r', '\n']) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
}
