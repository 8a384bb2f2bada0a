/*
 * Captures the well-known Windows folder locations once per process, on first use of Current, and
 * never refreshes them. Every lookup is wrapped so that a failure yields an empty string instead
 * of an exception. SystemRiskClassifier treats an empty root as matching nothing.
 */
using System;
using System.IO;

namespace Cytezo.Core.Classification;

public sealed class SystemPaths
{
    public required string WindowsRoot { get; init; }
    public required string ProgramFiles { get; init; }
    public required string ProgramFilesX86 { get; init; }
    public required string ProgramData { get; init; }
    public required string UsersRoot { get; init; }
    public required string SystemDrive { get; init; }
    public string TempRoot { get; init; } = string.Empty;

    private static SystemPaths FromEnvironment()
    {
        string FolderPath(Environment.SpecialFolder folder)
        {
            try { return Environment.GetFolderPath(folder); }
            catch { return string.Empty; }
        }
        var windows = FolderPath(Environment.SpecialFolder.Windows);
        // Takes the drive letter and colon from the Windows folder, e.g. "D:\Windows" gives "D:",
        // and falls back to "C:" when that path is empty or has no drive letter.
        var systemDrive = windows.Length >= 2 && windows[1] == ':' ? windows[..2] : "C:";
        var profile = FolderPath(Environment.SpecialFolder.UserProfile);
        string users;
        try
        {
            // The users root is the parent of the current profile, e.g. "C:\Users\me" gives
            // "C:\Users".
            users = Directory.GetParent(profile)?.FullName ?? string.Empty;
        }
        catch
        {
            users = string.Empty;
        }
        if (string.IsNullOrWhiteSpace(users))
            users = systemDrive + @"\Users";
        string temp;
        try { temp = Path.GetTempPath(); }
        catch { temp = string.Empty; }
        return new SystemPaths
        {
            WindowsRoot = windows,
            ProgramFiles = FolderPath(Environment.SpecialFolder.ProgramFiles),
            ProgramFilesX86 = FolderPath(Environment.SpecialFolder.ProgramFilesX86),
            ProgramData = FolderPath(Environment.SpecialFolder.CommonApplicationData),
            UsersRoot = users,
            SystemDrive = systemDrive,
            TempRoot = temp
        };
    }

    public static SystemPaths Current { get; } = FromEnvironment();
}
