/*
 * Applies the reporting rules in a fixed order. A zero or negative size is rejected on any OS, and
 * on Windows nothing else is checked. On other systems it rejects an empty mount point, a
 * file-system name in the pseudo list, and a mount path at or under a blocked prefix.
 */
using System;

namespace CyteZo.Core.Platform
{
    /// <summary>
    /// Decides whether a volume is worth reporting: empty volumes never are; on Unix-like
    /// systems pseudo / virtual filesystems and system mount points are skipped as well.
    /// </summary>
    public static class VolumeFilter
    {
        /// <summary>
        /// Compared after trimming and lowercasing, by exact equality only, so a name such as
        /// "fuse.sshfs" is not matched by these entries.
        /// </summary>
        private static readonly string[] PseudoFileSystems =
        {
            "proc", "sysfs", "tmpfs", "devtmpfs", "devpts", "cgroup", "cgroup2", "overlay", "overlayfs",
            "squashfs", "ramfs", "mqueue", "debugfs", "tracefs", "securityfs", "pstore", "bpf", "configfs",
            "fusectl", "autofs", "binfmt_misc", "hugetlbfs", "nsfs", "rpc_pipefs", "selinuxfs", "efivarfs",
            "fuse.gvfsd-fuse", "fuse.portal", "none", "devfs", "fdescfs", "procfs", "kernfs", "ptyfs"
        };

        /// <summary>
        /// These are matched case-sensitively on whole path segments: "/dev" blocks "/dev" and
        /// "/dev/shm" but not "/devices".
        /// </summary>
        private static readonly string[] BlockedUnixPrefixes =
        {
            "/proc", "/sys", "/dev", "/run", "/snap",
            "/System/Volumes/Data", "/System/Volumes/VM", "/System/Volumes/Preboot",
            "/System/Volumes/Update", "/System/Volumes/xarts", "/System/Volumes/iSCPreboot",
            "/System/Volumes/Hardware", "/private/var/vm"
        };

        public static bool IsReportable(bool isWindows, string mountPoint, string? fileSystem, long totalBytes)
        {
            if (totalBytes <= 0)
            {
                return false;
            }

            // Windows drive types are already filtered by the caller, so only size is checked
            // here.
            if (isWindows)
            {
                return true;
            }

            if (string.IsNullOrEmpty(mountPoint))
            {
                return false;
            }

            var normalizedFileSystem = (fileSystem ?? string.Empty).Trim().ToLowerInvariant();
            foreach (var pseudo in PseudoFileSystems)
            {
                if (normalizedFileSystem == pseudo)
                {
                    return false;
                }
            }

            // Backslashes become forward slashes before the prefix test. A trailing slash such as
            // "/proc/" still matches through the prefix-plus-slash form.
            var path = mountPoint.Replace('\\', '/');
            foreach (var prefix in BlockedUnixPrefixes)
            {
                if (path == prefix || path.StartsWith(prefix + "/", StringComparison.Ordinal))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
