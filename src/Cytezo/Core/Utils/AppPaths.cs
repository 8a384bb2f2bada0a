using System;
using System.IO;

namespace CyteZo.Core.Utils;

/// <summary>
/// Where CyteZo keeps its per-user state. All of it lives in one directory.
/// </summary>
public static class AppPaths
{
    private const string Vendor = "elnezo";
    private const string App = "CyteZo";

    /// <summary>
    /// Resolved per call. On Windows the data lives under the local application data
    /// folder; elsewhere under the configuration folder.
    /// </summary>
    public static string DataRoot => OperatingSystem.IsWindows()
        ? Path.Combine(Base(Environment.SpecialFolder.LocalApplicationData, ".local/share"), Vendor, App)
        : Path.Combine(Base(Environment.SpecialFolder.ApplicationData, ".config"), App);

    public static string LogDirectory => Path.Combine(DataRoot, "logs");

    /// <summary>
    /// An absolute per-user directory: the OS folder API when it answers with a rooted
    /// path, otherwise a folder below <c>HOME</c>, otherwise a folder in the temp directory.
    /// </summary>
    private static string Base(Environment.SpecialFolder folder, string unixHomeRelative)
    {
        try
        {
            string folderPath = Environment.GetFolderPath(folder, Environment.SpecialFolderOption.DoNotVerify);
            if (!string.IsNullOrWhiteSpace(folderPath) && Path.IsPathRooted(folderPath))
            {
                return folderPath;
            }
        }
        catch
        {
            // Fall through to the variable fallback.
        }

        try
        {
            string? value = Environment.GetEnvironmentVariable("HOME");
            if (!string.IsNullOrWhiteSpace(value) && Path.IsPathRooted(value))
            {
                return Path.Combine(value, unixHomeRelative.Replace('/', Path.DirectorySeparatorChar));
            }
        }
        catch
        {
            // Fall through to the temp fallback.
        }

        return Path.Combine(Path.GetTempPath(), "CyteZo-data");
    }
}
