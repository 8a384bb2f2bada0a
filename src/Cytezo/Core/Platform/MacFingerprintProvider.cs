/*
 * Collects macOS identifiers by running ioreg and taking quoted key values from its output, and
 * builds the OS description from sw_vers. If neither the UUID nor the serial is found, it falls
 * back to physical MAC addresses. Both process helpers turn any failure or empty output into null,
 * and callers read null as "try the next source".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace CyteZo.Core.Platform
{
    /// <summary>
    /// macOS fingerprint source. First source that succeeds: IOPlatformUUID (+ serial), then MACs.
    /// </summary>
    internal sealed class MacFingerprintProvider : IMachineFingerprintProvider
    {
        public IEnumerable<string> CollectIdentifiers()
        {
            var uuid = GetIOPlatformValue("IOPlatformUUID");
            // ioreg is started once per key, so this method runs it twice on each enumeration.
            var serial = GetIOPlatformValue("IOPlatformSerialNumber");

            // Either value is enough to skip the MAC fallback; when both exist, the UUID is
            // yielded before the serial.
            if (!string.IsNullOrEmpty(uuid) || !string.IsNullOrEmpty(serial))
            {
                if (!string.IsNullOrEmpty(uuid))
                {
                    yield return uuid;
                }
                if (!string.IsNullOrEmpty(serial))
                {
                    yield return serial;
                }
            }
            else
            {
                foreach (var mac in NetworkFingerprint.GetPhysicalMacAddresses())
                {
                    yield return mac;
                }
            }
        }

        /// <summary>
        /// Example: version "14.2" with build "23C" gives "macOS 14.2 (23C)". Without a build it
        /// gives "macOS 14.2", and without a version it uses the runtime's own description.
        /// </summary>
        public string GetOsDescription()
        {
            var version = RunSwVers("-productVersion");
            if (!string.IsNullOrEmpty(version))
            {
                var build = RunSwVers("-buildVersion");
                return string.IsNullOrEmpty(build) ? $"macOS {version}" : $"macOS {version} ({build})";
            }
            return RuntimeInformation.OSDescription;
        }

        private static string? RunSwVers(string arg)
        {
            try
            {
                var psi = new ProcessStartInfo("sw_vers", arg)
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                using var process = Process.Start(psi);
                if (process is null)
                {
                    return null;
                }
                // Output is read to the end before waiting, so a full pipe cannot block the child;
                // the 3-second wait applies only after output has closed, and its result is
                // ignored.
                var output = process.StandardOutput.ReadToEnd().Trim();
                process.WaitForExit(3000);
                return string.IsNullOrEmpty(output) ? null : output;
            }
            catch
            {
                return null;
            }
        }

        private static string? GetIOPlatformValue(string key)
        {
            try
            {
                var psi = new ProcessStartInfo("ioreg", "-rd1 -c IOPlatformExpertDevice")
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                using var process = Process.Start(psi);
                if (process is null)
                {
                    return null;
                }
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit(3000);

                // Matches text of the form "KEY" = "value" and captures the value up to the next
                // quote; the key is escaped, and only the first match is used.
                var match = Regex.Match(output, "\"" + Regex.Escape(key) + "\"\\s*=\\s*\"([^\"]+)\"");
                return match.Success ? match.Groups[1].Value : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
