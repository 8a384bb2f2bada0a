/*
 * Rates how risky it is to delete a path. It normalizes the path, then runs it through an ordered
 * cascade of checks that returns at the first match, from Critical down to Normal. The checks use
 * fixed names relative to the volume root and roots built once from a SystemPaths snapshot, each
 * held in a Root that tests containment case-insensitively on whole path segments. Order matters:
 * temp containers rate Protected before the broader temp rules mark their contents Caution. The
 * Windows temp and update-download checks also run before the general Windows rule would mark them
 * Protected.
 */
using System;
using System.IO;
using Cytezo.Core.Models;

namespace Cytezo.Core.Classification;

public sealed class SystemRiskClassifier
{
    /// <summary>
    /// Holds the normalized root and the same with a trailing backslash, so "C:\Windows" matches
    /// "C:\Windows\x" but not "C:\WindowsApps".
    /// </summary>
    private readonly struct Root
    {
        public readonly string Path;
        public readonly string WithSlash;

        public Root(string path)
        {
            Path = Normalize(path);
            WithSlash = Path.Length == 0 ? string.Empty : Path + "\\";
        }

        public bool IsEmpty => Path.Length == 0;

        /// <summary>
        /// True for the root itself or anything below it; an empty root matches nothing.
        /// </summary>
        public bool Contains(string p)
            => !IsEmpty && (p.Equals(Path, StringComparison.OrdinalIgnoreCase)
                || p.StartsWith(WithSlash, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Excludes the root itself and matches only entries below it.
        /// </summary>
        public bool StrictlyContains(string p)
            => !IsEmpty && p.StartsWith(WithSlash, StringComparison.OrdinalIgnoreCase);
    }

    private static readonly string[] VolumeRootCriticalFiles =
        ["pagefile.sys", "hiberfil.sys", "swapfile.sys", "bootmgr", "BOOTNXT", "BOOTSECT.BAK"];
    private static readonly string[] VolumeRootCriticalDirs =
        ["System Volume Information", "Recovery"];
    private static readonly string[] SystemDriveCriticalDirs =
        ["Boot", "EFI"];
    private static readonly string[] SystemDriveProtectedDirs =
        ["Config.Msi", "$WinREAgent", "PerfLogs"];
    private static readonly string[] SystemDriveCautionDirs =
        ["Windows.old", "$Windows.~BT", "$Windows.~WS", "$SysReset", "$GetCurrent"];
    private static readonly string[] VolumeRootCautionDirs = ["$Recycle.Bin"];
    private static readonly string[] ProtectedProfiles =
        ["Default", "Default User", "Public", "All Users"];
    private static readonly string[] CautionExtensions =
        [".tmp", ".dmp", ".old", ".bak"];
    private static readonly string[] DownloadCautionExtensions =
        [".zip", ".rar", ".7z", ".iso", ".msi", ".exe"];

    /// <summary>
    /// Derived Windows roots stay empty when the Windows root is empty, because Combine returns
    /// empty for an empty base.
    /// </summary>
    private readonly Root _windows, _system32, _sysWow64, _winSxS, _windowsTemp, _updateDownload;
    private readonly Root _programFiles, _programFilesX86, _programData, _users, _temp;
    private readonly string _systemDrive;

    private static SystemRiskClassifier? _default;
    /// <summary>
    /// Built from SystemPaths.Current on the first call to Classify and reused afterwards.
    /// </summary>
    private static SystemRiskClassifier Default => _default ??= new SystemRiskClassifier(SystemPaths.Current);

    public SystemRiskClassifier(SystemPaths paths)
    {
        _windows = new Root(paths.WindowsRoot);
        _system32 = new Root(Combine(_windows.Path, "System32"));
        _sysWow64 = new Root(Combine(_windows.Path, "SysWOW64"));
        _winSxS = new Root(Combine(_windows.Path, "WinSxS"));
        _windowsTemp = new Root(Combine(_windows.Path, "Temp"));
        _updateDownload = new Root(Combine(_windows.Path, "SoftwareDistribution\\Download"));
        _programFiles = new Root(paths.ProgramFiles);
        _programFilesX86 = new Root(paths.ProgramFilesX86);
        _programData = new Root(paths.ProgramData);
        _users = new Root(paths.UsersRoot);
        _temp = new Root(paths.TempRoot);
        // Kept as a plain string because it is compared with the volume prefix for equality, not
        // containment.
        _systemDrive = Normalize(paths.SystemDrive);
    }

    public static RiskLevel Classify(string path, bool isDirectory) => Default.ClassifyPath(path, isDirectory);

    public RiskLevel ClassifyPath(string path, bool isDirectory)
    {
        if (string.IsNullOrWhiteSpace(path))
            return RiskLevel.Normal;

        // Normalization removes device prefixes and trailing backslashes, so "C:\" becomes "C:"
        // and is caught as a volume root.
        var p = Normalize(path);
        if (p.Length == 0)
            return RiskLevel.Normal;

        if (IsVolumeOrShareRoot(p))
            return RiskLevel.Critical;

        var vol = VolumeOf(p);
        // For "D:\Boot\BCD", vol is "D:", relative is "Boot\BCD", firstComponent is "Boot" and
        // name is "BCD". Without a drive or UNC prefix, vol and relative are empty, so only the
        // root-based checks can match.
        var relative = vol.Length > 0 && p.Length > vol.Length + 1 ? p[(vol.Length + 1)..] : string.Empty;
        var first = relative.IndexOf('\\');
        var firstComponent = first < 0 ? relative : relative[..first];
        // True only for a direct child of the volume root, such as "C:\pagefile.sys".
        var atVolumeRootChild = relative.Length > 0 && first < 0;
        var onSystemDrive = vol.Length > 0 && vol.Equals(_systemDrive, StringComparison.OrdinalIgnoreCase);
        var name = LastComponent(p);

        if (atVolumeRootChild && !isDirectory && EqualsAny(name, VolumeRootCriticalFiles))
            return RiskLevel.Critical;
        if (firstComponent.Length > 0 && EqualsAny(firstComponent, VolumeRootCriticalDirs))
            return RiskLevel.Critical;
        if (onSystemDrive && firstComponent.Length > 0 && EqualsAny(firstComponent, SystemDriveCriticalDirs))
            return RiskLevel.Critical;
        // EFI and Boot\BCD* are Critical on any volume, unlike the wider Boot and EFI rule above,
        // which applies only on the system drive.
        if (firstComponent.Equals("EFI", StringComparison.OrdinalIgnoreCase))
            return RiskLevel.Critical;
        if (firstComponent.Equals("Boot", StringComparison.OrdinalIgnoreCase) && name.StartsWith("BCD", StringComparison.OrdinalIgnoreCase))
            return RiskLevel.Critical;
        if (_system32.Contains(p) || _sysWow64.Contains(p) || _winSxS.Contains(p))
            return RiskLevel.Critical;
        if (IsLiveRegistryHive(p, name))
            return RiskLevel.Critical;

        // The temp and crash-dump folders themselves rate Protected while their contents fall to
        // the Caution rules below. This check must stay ahead of those rules, which also match the
        // folder itself.
        if (IsDisposableContainer(p))
            return RiskLevel.Protected;

        if (_windowsTemp.Contains(p) || _updateDownload.Contains(p))
            return RiskLevel.Caution;
        if (onSystemDrive && firstComponent.Length > 0 && EqualsAny(firstComponent, SystemDriveCautionDirs))
            return RiskLevel.Caution;
        if (firstComponent.Length > 0 && EqualsAny(firstComponent, VolumeRootCautionDirs))
            return RiskLevel.Caution;
        if (IsProfileDisposable(p))
            return RiskLevel.Caution;

        // Anything else under Windows, Program Files or ProgramData is Protected; System32,
        // SysWOW64 and WinSxS were already caught as Critical.
        if (_windows.Contains(p) || _programFiles.Contains(p) || _programFilesX86.Contains(p) || _programData.Contains(p))
            return RiskLevel.Protected;
        if (onSystemDrive && firstComponent.Length > 0 && EqualsAny(firstComponent, SystemDriveProtectedDirs))
            return RiskLevel.Protected;
        if (IsProtectedProfile(p))
            return RiskLevel.Protected;

        // Matches a cache segment anywhere in the path, e.g. "E:\Games\Cache\x". Because this runs
        // after the Protected checks, a cache under Program Files stays Protected.
        if (_temp.Contains(p) || LooksLikeCachePath(p))
            return RiskLevel.Caution;

        var ext = Path.GetExtension(p);
        // Only files in a profile's Downloads tree, at any depth, with an archive or installer
        // extension.
        if (!isDirectory && IsInProfileDownloads(p) && EqualsAny(ext, DownloadCautionExtensions))
            return RiskLevel.Caution;
        if (!isDirectory && EqualsAny(ext, CautionExtensions))
            return RiskLevel.Caution;

        return RiskLevel.Normal;
    }

    private bool IsLiveRegistryHive(string p, string name)
    {
        if (!_users.StrictlyContains(p))
            return false;
        // Here rel[0] is the profile folder, so length 2 means a file directly in the profile,
        // e.g. "C:\Users\me\NTUSER.DAT"; usrclass.dat must sit exactly in
        // AppData\Local\Microsoft\Windows.
        var rel = p[_users.WithSlash.Length..].Split('\\');
        if (rel.Length == 2 && name.StartsWith("ntuser.", StringComparison.OrdinalIgnoreCase))
            return true;
        return rel.Length == 6
            && name.StartsWith("usrclass.dat", StringComparison.OrdinalIgnoreCase)
            && rel[1].Equals("AppData", StringComparison.OrdinalIgnoreCase)
            && rel[2].Equals("Local", StringComparison.OrdinalIgnoreCase)
            && rel[3].Equals("Microsoft", StringComparison.OrdinalIgnoreCase)
            && rel[4].Equals("Windows", StringComparison.OrdinalIgnoreCase);
    }

    private bool IsDisposableContainer(string p)
    {
        if (p.Equals(_windowsTemp.Path, StringComparison.OrdinalIgnoreCase)
            || p.Equals(_updateDownload.Path, StringComparison.OrdinalIgnoreCase))
            return true;
        if (!_temp.IsEmpty && p.Equals(_temp.Path, StringComparison.OrdinalIgnoreCase))
            return true;
        if (!_users.StrictlyContains(p))
            return false;
        var rel = p[_users.WithSlash.Length..].Split('\\');
        // Requires exactly four components, so this matches only the Temp or CrashDumps folder
        // itself, e.g. "C:\Users\me\AppData\Local\Temp".
        return rel.Length == 4
            && rel[1].Equals("AppData", StringComparison.OrdinalIgnoreCase)
            && rel[2].Equals("Local", StringComparison.OrdinalIgnoreCase)
            && (rel[3].Equals("Temp", StringComparison.OrdinalIgnoreCase)
                || rel[3].Equals("CrashDumps", StringComparison.OrdinalIgnoreCase));
    }

    private bool IsProfileDisposable(string p)
    {
        if (!_users.StrictlyContains(p))
            return false;
        var rel = p[_users.WithSlash.Length..].Split('\\');
        // Four or more components includes the folder itself, which IsDisposableContainer has
        // already rated Protected.
        return rel.Length >= 4
            && rel[1].Equals("AppData", StringComparison.OrdinalIgnoreCase)
            && rel[2].Equals("Local", StringComparison.OrdinalIgnoreCase)
            && (rel[3].Equals("Temp", StringComparison.OrdinalIgnoreCase)
                || rel[3].Equals("CrashDumps", StringComparison.OrdinalIgnoreCase));
    }

    private bool IsProtectedProfile(string p)
    {
        if (!_users.StrictlyContains(p))
            return false;
        var rel = p[_users.WithSlash.Length..];
        var n = rel.IndexOf('\\');
        // Checks only the profile folder name, so a profile such as Public and everything inside
        // it is Protected.
        return EqualsAny(n < 0 ? rel : rel[..n], ProtectedProfiles);
    }

    private bool IsInProfileDownloads(string p)
    {
        if (!_users.StrictlyContains(p))
            return false;
        var rel = p[_users.WithSlash.Length..].Split('\\');
        // Here rel[1] is the folder under the profile; at least three components means an item
        // inside Downloads, not Downloads itself.
        return rel.Length >= 3
            && rel[1].Equals("Downloads", StringComparison.OrdinalIgnoreCase);
    }

    private static bool LooksLikeCachePath(string p)
        => p.Contains(@"\cache\", StringComparison.OrdinalIgnoreCase)
           || p.EndsWith(@"\cache", StringComparison.OrdinalIgnoreCase)
           || p.Contains(@"\caches\", StringComparison.OrdinalIgnoreCase)
           || p.EndsWith(@"\caches", StringComparison.OrdinalIgnoreCase);

    private static bool IsVolumeOrShareRoot(string p)
    {
        if (p.Length == 2 && p[1] == ':')
            return true;
        // A UNC path with at most two segments, "\\server" or "\\server\share", counts as a root.
        return p.StartsWith(@"\\", StringComparison.Ordinal)
            && p[2..].Split('\\', StringSplitOptions.RemoveEmptyEntries).Length <= 2;
    }

    /// <summary>
    /// Returns "X:" for drive paths, "\\server\share" for UNC paths (or the whole path when it has
    /// fewer parts), and empty otherwise.
    /// </summary>
    private static string VolumeOf(string p)
    {
        if (p.Length >= 2 && p[1] == ':')
            return p[..2];
        if (p.StartsWith(@"\\", StringComparison.Ordinal))
        {
            var host = p.IndexOf('\\', 2);
            if (host < 0)
                return p;
            var share = p.IndexOf('\\', host + 1);
            return share < 0 ? p : p[..share];
        }
        return string.Empty;
    }

    public static string Normalize(string p)
    {
        if (string.IsNullOrWhiteSpace(p))
            return string.Empty;

        p = p.Replace('/', '\\');
        // Maps "\\?\UNC\server\share" to "\\server\share" and drops a "\\?\" or "\\.\" prefix, so
        // device paths compare like plain ones.
        if (p.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
            p = @"\\" + p[8..];
        else if (p.StartsWith(@"\\?\", StringComparison.Ordinal) || p.StartsWith(@"\\.\", StringComparison.Ordinal))
            p = p[4..];
        return p.TrimEnd('\\');
    }

    private static bool EqualsAny(string value, string[] options)
    {
        foreach (var option in options)
        {
            if (value.Equals(option, StringComparison.OrdinalIgnoreCase)) return true;
        }

        return false;
    }

    private static string LastComponent(string p)
    {
        var i = p.LastIndexOf('\\');
        return i >= 0 ? p[(i + 1)..] : p;
    }

    /// <summary>
    /// An empty root yields empty, which keeps derived Root values empty and matching nothing.
    /// </summary>
    private static string Combine(string root, string part)
        => string.IsNullOrEmpty(root) ? string.Empty : root.TrimEnd('\\') + "\\" + part;
}
