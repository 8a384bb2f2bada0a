/*
 * Opens or reveals a local path in the platform's file manager, using shell-execute on Windows,
 * open on macOS and xdg-open elsewhere. Open hands the path to its default handler. Reveal selects
 * the item where the platform supports that, and otherwise opens its parent folder. Empty paths
 * are ignored and launch errors are swallowed, so neither method throws.
 */
using System.Diagnostics;

namespace CyteZo.App.Services;

/// <summary>
/// Opens folders/files/"reveal in Explorer" locally. On macOS and Linux the path is passed as a single
/// argument (no shell, no splitting on spaces). Only ever operates on local paths.
/// </summary>
public static class FileManagerLauncher
{
    public static void Open(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        try
        {
            if (OperatingSystem.IsWindows())
            {
                // shell-execute a local path: opens the folder/file with its associated handler.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            else if (OperatingSystem.IsMacOS())
            {
                // The string-array overload passes the path as a single argument.
                Process.Start("open", new[] { path });
            }
            else
            {
                Process.Start("xdg-open", new[] { path });
            }
        }
        catch { }
    }

    /// <summary>Show the file/folder in the system file manager (select the item where supported, else open its folder).</summary>
    public static void Reveal(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        try
        {
            if (OperatingSystem.IsWindows())
            {
                // explorer.exe /select gets ONE argument with a literal comma; quote for CreateProcess.
                Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
            }
            else if (OperatingSystem.IsMacOS())
            {
                Process.Start("open", new[] { "-R", path });
            }
            else
            {
                // xdg-open can't select an item, so a file, or a path that doesn't exist, opens
                // its parent folder instead. A root path with no parent is passed on unchanged.
                string target = !Directory.Exists(path)
                    ? Path.GetDirectoryName(path) ?? path
                    : path;
                Process.Start("xdg-open", new[] { target });
            }
        }
        catch { }
    }
}
