/*
 * Changes items on disk for the explorer: to the Windows recycle bin, deleted for good, renamed,
 * or a new folder. Every failure comes back as a FileOperationResult with its text, never as an
 * exception. Deleting a folder for good walks it bottom-up, so a failure part-way reports Partial
 * and a cancel stops between items; reparse points inside are removed as links, not followed.
 */
using System.IO;
using Cytezo.Core.Models;
using Cytezo.Core.Operations;
using Microsoft.VisualBasic.FileIO;

namespace Cytezo.Platform.Windows.Operations;

public sealed class WindowsFileOperationService : IFileOperationService
{
    private const string NameTaken = "Đã có mục cùng tên trong thư mục này.";

    public Task<FileOperationResult> RecycleAsync(FileSystemNode node, CancellationToken ct)
        => Run(ct, () =>
        {
            // The shell's own recycle operation (Windows only); a cancel in its dialog throws OperationCanceledException.
            if (node.IsDirectory)
                FileSystem.DeleteDirectory(node.FullPath, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin, UICancelOption.ThrowException);
            else
                FileSystem.DeleteFile(node.FullPath, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin, UICancelOption.ThrowException);
            return new FileOperationResult(true);
        });

    public Task<FileOperationResult> DeleteForeverAsync(FileSystemNode node, CancellationToken ct)
        => Run(ct, () =>
        {
            string path = node.FullPath;
            if (!node.IsDirectory)
            {
                if (!File.Exists(path)) return Missing(path);
                File.Delete(path);
                return new FileOperationResult(true);
            }
            if (!Directory.Exists(path)) return Missing(path);
            // A junction or symlink goes as a link only; its target is never walked.
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            {
                Directory.Delete(path);
                return new FileOperationResult(true);
            }
            return DeleteTree(path, ct);
        });

    public Task<FileOperationResult> RenameAsync(FileSystemNode node, string newName, CancellationToken ct)
        => Run(ct, () =>
        {
            string path = node.FullPath;
            string target = Path.Combine(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(path)) ?? string.Empty, newName);
            // A change of letter case only is no clash.
            if (!target.Equals(path, StringComparison.OrdinalIgnoreCase) && (File.Exists(target) || Directory.Exists(target)))
                return new FileOperationResult(false, NameTaken);
            if (node.IsDirectory) Directory.Move(path, target);
            else File.Move(path, target);
            return new FileOperationResult(true);
        });

    public Task<FileOperationResult> CreateFolderAsync(FileSystemNode parent, string name, CancellationToken ct)
        => Run(ct, () =>
        {
            if (!Directory.Exists(parent.FullPath)) return Missing(parent.FullPath);
            string target = Path.Combine(parent.FullPath, name);
            if (File.Exists(target) || Directory.Exists(target)) return new FileOperationResult(false, NameTaken);
            Directory.CreateDirectory(target);
            return new FileOperationResult(true);
        });

    private static Task<FileOperationResult> Run(CancellationToken ct, Func<FileOperationResult> op)
        => Task.Run(() =>
        {
            if (ct.IsCancellationRequested) return new FileOperationResult(false, "Đã hủy.", Cancelled: true);
            try { return op(); }
            catch (OperationCanceledException) { return new FileOperationResult(false, "Đã hủy.", Cancelled: true); }
            catch (Exception e) { return new FileOperationResult(false, e.Message); }
        });

    private static FileOperationResult Missing(string path)
        => new(false, $"Không tìm thấy \"{path}\" — có thể mục đã bị xóa hoặc di chuyển.");

    private static FileOperationResult DeleteTree(string root, CancellationToken ct)
    {
        int removed = 0, failed = 0;
        string? firstError = null;
        var folders = new List<string>();
        var stack = new Stack<string>();
        stack.Push(root);

        void Try(Action delete, string path)
        {
            try { delete(); removed++; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                failed++;
                firstError ??= $"{path}: {e.Message}";
            }
        }

        while (stack.Count > 0)
        {
            if (ct.IsCancellationRequested) return new FileOperationResult(false, "Đã hủy.", removed > 0, true);
            string dir = stack.Pop();
            folders.Add(dir);
            try
            {
                foreach (FileSystemInfo info in new DirectoryInfo(dir).EnumerateFileSystemInfos())
                {
                    if (info is DirectoryInfo && (info.Attributes & FileAttributes.ReparsePoint) == 0) stack.Push(info.FullName);
                    else Try(info.Delete, info.FullName);
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                failed++;
                firstError ??= $"{dir}: {e.Message}";
            }
        }

        // Deepest first, so each folder is empty by the time it is removed.
        for (int i = folders.Count - 1; i >= 0; i--)
        {
            if (ct.IsCancellationRequested) return new FileOperationResult(false, "Đã hủy.", removed > 0, true);
            string dir = folders[i];
            Try(() => Directory.Delete(dir), dir);
        }

        return failed == 0
            ? new FileOperationResult(true)
            : new FileOperationResult(false, $"Không xóa được {failed} mục. {firstError}", Partial: removed > 0);
    }
}
