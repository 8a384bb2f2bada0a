using Cytezo.Core.Classification;
using Cytezo.Core.Models;
using Cytezo.Core.Sorting;

namespace Cytezo.Core.Scanning;

/// <summary>
/// Builds the very first, non-authoritative view of a drive by listing the top level only. This is what makes
/// the app feel instant: the drive opens without waiting for a full traversal. Sizes are filled with the
/// real file size where the entry is a file, and folders are marked with <see cref="FileSystemNode.SubtreeUnknown"/>
/// until the background scan reaches them.
/// </summary>
public static class QuickPreviewBuilder
{
    /// <summary>Shallow-only enumeration: one directory read, never a recursion.</summary>
    public static Cytezo.Core.Models.FileSystemNode Build(string rootPath, CancellationToken ct = default)
    {
        string full = Path.GetFullPath(rootPath);
        var root = new Cytezo.Core.Models.FileSystemNode(id: 1, parentId: 0, name: DisplayNameOf(full), isDirectory: true, sizeBytes: 0, allocatedBytes: 0, modifiedUtc: SafeModified(full))
        {
            FullPath = full,
            SubtreeUnknown = true
        };

        ulong nextId = 1;
        var options = new EnumerationOptions
        {
            IgnoreInaccessible = true,
            ReturnSpecialDirectories = false,
            RecurseSubdirectories = false,
            AttributesToSkip = FileAttributes.None
        };

        try
        {
            foreach (FileSystemInfo info in new DirectoryInfo(full).EnumerateFileSystemInfos("*", options))
            {
                ct.ThrowIfCancellationRequested();

                bool isDir = (info.Attributes & FileAttributes.Directory) != 0;
                long size = 0;
                if (!isDir && info is FileInfo fi)
                {
                    // Length only, per file: the allocated size is taken to be the same for the preview.
                    try { size = fi.Length; } catch { size = 0; }
                }

                DateTimeOffset modified;
                try { modified = info.LastWriteTimeUtc; } catch { modified = DateTimeOffset.UnixEpoch; }

                var node = new Cytezo.Core.Models.FileSystemNode(
                    id: ++nextId,
                    parentId: root.Id,
                    name: info.Name,
                    isDirectory: isDir,
                    sizeBytes: size,
                    allocatedBytes: size,
                    modifiedUtc: modified)
                {
                    Parent = root,
                    SubtreeUnknown = isDir,
                    IsReparsePoint = (info.Attributes & FileAttributes.ReparsePoint) != 0
                };

                node.RiskLevel = SystemRiskClassifier.Classify(node.FullPath, isDir);
                root.Children.Add(node);
            }
        }
        catch (UnauthorizedAccessException) { /* partial preview is still useful */ }
        catch (IOException) { }

        root.Children.Sort(NodeSortComparer.Instance);
        root.DescendantFileCount = root.Children.Count(x => !x.IsDirectory);
        root.DescendantFolderCount = root.Children.Count(x => x.IsDirectory);

        root.SizeBytes = root.Children.Where(x => !x.IsDirectory).Sum(x => Math.Max(0, x.SizeBytes));

        root.RiskLevel = SystemRiskClassifier.Classify(root.FullPath, isDirectory: true);
        root.ContainsProtected = root.Children.Any(x => x.RiskLevel >= RiskLevel.Protected);
        return root;
    }

    public static string DisplayNameOf(string fullPath)
    {
        string? drive = Path.GetPathRoot(fullPath);
        if (drive is not null && drive.TrimEnd('\\').Equals(fullPath.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            return drive;
        string name = Path.GetFileName(fullPath.TrimEnd('\\'));
        return string.IsNullOrEmpty(name) ? fullPath : name;
    }

    private static DateTimeOffset SafeModified(string path)
    {
        try { return Directory.GetLastWriteTimeUtc(path); }
        catch { return DateTimeOffset.UnixEpoch; }
    }
}
