using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;

namespace CyteZo.Core.Platform
{
    /// <summary>
    /// Per-OS source of machine identifiers and of the OS description.
    /// </summary>
    public interface IMachineFingerprintProvider
    {
        /// <summary>Yields the OS-native hardware/firmware IDs.</summary>
        IEnumerable<string> CollectIdentifiers();

        /// <summary>Human-readable OS description.</summary>
        string GetOsDescription();
    }

    /// <summary>Selects the provider for the host OS the process actually runs on.</summary>
    public static class MachineFingerprintProviderFactory
    {
        public static IMachineFingerprintProvider Create()
        {
            if (OperatingSystem.IsWindows())
            {
                return new WindowsFingerprintProvider();
            }
            if (OperatingSystem.IsMacOS())
            {
                return new MacFingerprintProvider();
            }
            if (OperatingSystem.IsLinux())
            {
                return new LinuxFingerprintProvider();
            }
            return new FallbackFingerprintProvider();
        }
    }

    internal static class NetworkFingerprint
    {
        // Virtual / overlay adapters that are NOT a stable per-machine identity: container and VM
        // bridges, VPN tunnels and Apple wireless-infrastructure interfaces. Matching is a
        // case-insensitive prefix on the adapter name (IsPhysical).
        private static readonly string[] VirtualNamePrefixes =
        {
            "docker", "veth", "br-", "virbr", "tap", "tun", "vmnet", "vboxnet", "cni", "flannel",
            "wg", "utun", "bridge", "llw", "awdl", "ap"
        };

        /// <summary>
        /// Physical Ethernet / Wi-Fi adapters' MAC strings, ordinally sorted so the first
        /// candidate is stable across starts. Virtual/overlay names (see VirtualNamePrefixes)
        /// and all-zero addresses are excluded; Linux additionally drops any adapter with no
        /// /sys/class/net/&lt;name&gt;/device entry.
        /// </summary>
        public static IEnumerable<string> GetPhysicalMacAddresses()
        {
            try
            {
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet
                             || n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                    .Where(IsPhysical)
                    .Select(n => n.GetPhysicalAddress().ToString())
                    .Where(mac => !string.IsNullOrEmpty(mac) && mac != "000000000000")
                    .Distinct()
                    .OrderBy(mac => mac, StringComparer.Ordinal)
                    .ToList();
            }
            catch
            {
                return Array.Empty<string>();
            }
        }

        private static bool IsPhysical(NetworkInterface n)
        {
            var name = n.Name ?? string.Empty;
            foreach (var prefix in VirtualNamePrefixes)
            {
                if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            if (OperatingSystem.IsLinux())
            {
                try
                {
                    // Only a real device has a /sys/class/net/<name>/device entry.
                    if (!Path.Exists("/sys/class/net/" + name + "/device"))
                    {
                        return false;
                    }
                }
                catch
                {
                    // sysfs unreadable — keep the name-prefix decision above.
                }
            }

            return true;
        }
    }

    /// <summary>Windows fingerprint source: processor, baseboard, MAC and OS serial.</summary>
    [SupportedOSPlatform("windows")]
    internal sealed partial class WindowsFingerprintProvider : IMachineFingerprintProvider
    {
        public IEnumerable<string> CollectIdentifiers()
        {
            yield return QuerySingle("SELECT ProcessorId FROM Win32_Processor", "ProcessorId");
            yield return QuerySingle("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber");
            yield return GetMacAddress();
            yield return QuerySingle("SELECT SerialNumber FROM Win32_OperatingSystem", "SerialNumber");
        }
    }
}
