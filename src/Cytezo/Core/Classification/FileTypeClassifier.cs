/*
 * Sorts entries into the coarse FileTypeKind buckets and builds the short and long type labels
 * shown for them, using only the directory flag and the extension of the name. KindOf works out a
 * kind from the raw name. GetKind and IsArchive instead read the Kind already stored on a node and
 * do not recompute it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Cytezo.Core.Models;

namespace Cytezo.Core.Classification;

public static class FileTypeClassifier
{
    /// <summary>
    /// Kept as an array for the span comparison in KindOf and as a case-insensitive set for
    /// IsArchiveExtension, so both must list the same extensions.
    /// </summary>
    private static readonly string[] ArchiveExtensions = [".zip", ".rar", ".7z", ".tar", ".gz", ".bz2", ".xz", ".cab", ".iso"];
    private static readonly HashSet<string> Archives = new(ArchiveExtensions, StringComparer.OrdinalIgnoreCase);

    public static FileTypeKind KindOf(string name, bool isDirectory)
    {
        if (isDirectory)
            return FileTypeKind.Folder;

        // The span extension includes the leading dot and covers only the last one, so
        // "backup.TAR.GZ" yields ".GZ", which matches ".gz" case-insensitively.
        ReadOnlySpan<char> ext = Path.GetExtension(name.AsSpan());
        foreach (var archiveExt in ArchiveExtensions)
        {
            if (ext.Equals(archiveExt, StringComparison.OrdinalIgnoreCase))
                return FileTypeKind.Archive;
        }

        return FileTypeKind.OtherFile;
    }

    public static FileTypeKind GetKind(FileSystemNode n) => n.Kind;

    /// <summary>
    /// Expects the dotted form such as ".zip"; a bare "zip" is not in the set.
    /// </summary>
    public static bool IsArchiveExtension(string extension) => Archives.Contains(extension);

    public static string GetShortLabel(FileSystemNode n)
    {
        if (n.IsDirectory) return "Folder";
        var ext = Path.GetExtension(n.Name);
        // Falls back to "File" when the name has no extension.
        if (!string.IsNullOrWhiteSpace(ext)) return ext.ToLowerInvariant();
        return "File";
    }

    public static string GetDisplayLabel(FileSystemNode n)
    {
        if (n.IsDirectory) return "File folder";

        // Lowercased once so every switch arm can be written in lower case.
        var ext = Path.GetExtension(n.Name).ToLowerInvariant();

        // Unlisted extensions get a generated label, e.g. ".heic" becomes "HEIC File"; a name with
        // no extension gives "" and lands on the "File" arm.
        return ext switch
        {
            ".zip" => "Compressed (zipped) Folder",
            ".iso" => "Disc Image File",
            ".cab" => "Cabinet File",
            ".exe" => "Application",
            ".dll" => "Application extension",
            ".sys" => "System file",
            ".msi" => "Windows Installer Package",
            ".lnk" => "Shortcut",
            ".ini" => "Configuration settings",
            ".bat" => "Windows Batch File",
            ".cmd" => "Windows Command Script",
            ".ps1" => "Windows PowerShell Script",
            ".reg" => "Registration Entries",
            ".pdf" => "PDF File",
            ".jpg" or ".jpeg" => "JPG File",
            ".png" => "PNG File",
            ".gif" => "GIF File",
            ".webp" => "WEBP File",
            ".bmp" => "BMP File",
            ".mp4" => "MP4 File",
            ".mkv" => "MKV File",
            ".mov" => "MOV File",
            ".avi" => "AVI File",
            ".mp3" => "MP3 File",
            ".wav" => "WAV File",
            ".flac" => "FLAC File",
            ".log" or ".txt" => "Text Document",
            ".doc" or ".docx" => "Microsoft Word Document",
            ".xls" or ".xlsx" => "Microsoft Excel Worksheet",
            ".ppt" or ".pptx" => "Microsoft PowerPoint Presentation",
            ".csv" => "CSV File",
            ".vhd" or ".vhdx" => "Hard Disk Image File",
            ".ttf" or ".otf" => "Font file",
            "." or "" => "File",
            _ => ext.TrimStart('.').ToUpperInvariant() + " File"
        };
    }

    public static bool IsArchive(FileSystemNode n) => n.Kind == FileTypeKind.Archive;
}
