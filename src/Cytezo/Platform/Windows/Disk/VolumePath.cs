/*
 * Volume-side path pieces for the fast NTFS scan: the drive root of a path, the device name the
 * native library opens, and the folder names leading from the drive root down to a scan root.
 */
using System.IO;

namespace Cytezo.Platform.Windows.Disk;

internal static class VolumePath
{
    /// <summary>"C:\Users\me" gives "C:\".</summary>
    public static string RootOf(string fullPath) => Path.GetPathRoot(fullPath) is { Length: > 0 } r ? r : fullPath;

    /// <summary>"C:\" gives "\\.\C:", the volume device.</summary>
    public static string DeviceOf(string driveRoot) => @"\\.\" + driveRoot.TrimEnd('\\', '/');

    /// <summary>"C:\Users\me" below "C:\" gives ["Users", "me"]; the drive root itself gives none.</summary>
    public static string[] ComponentsBelow(string path, string driveRoot)
    {
        if (!path.StartsWith(driveRoot.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"\"{path}\" không nằm trên ổ {driveRoot}.");
        return path[driveRoot.TrimEnd('\\', '/').Length..].Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
    }
}
