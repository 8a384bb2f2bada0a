/*
 * Compares DefaultVolumeProvider with DriveInfo.GetDrives. Every volume must be a real drive with
 * a positive size and free space no larger than its total, and pseudo file systems are excluded.
 * On Linux, /proc must be among the drives, so its exclusion is actually exercised.
 */
using CyteZo.Core.Platform;

namespace CyteZo.Core.Portable.Tests;

public class VolumeProviderTests
{
    [Fact]
    public void GetVolumes_lists_real_volumes_of_this_machine_without_pseudo_filesystems()
    {
        var drives = DriveInfo.GetDrives().Select(d => d.Name).ToHashSet();
        var volumes = new DefaultVolumeProvider().GetVolumes();

        Assert.All(volumes, v => Assert.Contains(v.Identifier, drives));
        Assert.All(volumes, v => Assert.True(v.TotalBytes > 0 && v.FreeBytes <= v.TotalBytes));
        Assert.DoesNotContain(volumes, v => v.FileSystem is "proc" or "sysfs" or "tmpfs" or "devtmpfs" or "cgroup2");
        if (OperatingSystem.IsLinux())
        {
            Assert.Contains("/proc", drives);
            Assert.DoesNotContain(volumes, v => v.Identifier.StartsWith("/proc") || v.Identifier.StartsWith("/sys"));
        }
    }
}
