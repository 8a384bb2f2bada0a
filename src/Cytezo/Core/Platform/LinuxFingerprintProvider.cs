/*
 * Collects Linux machine identifiers from the machine-id files and the DMI product UUID, falling
 * back to physical MAC addresses when neither yields a value. Each file read turns a missing file
 * or a read error into null, so the next source is tried.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CyteZo.Core.Platform
{
    /// <summary>Linux fingerprint source. First source that succeeds: machine-id (+ DMI product UUID), then MACs.</summary>
    internal sealed class LinuxFingerprintProvider : IMachineFingerprintProvider
    {
        /// <summary>
        /// As an iterator, this reads no file until the result is enumerated, and it reads the
        /// files again on each enumeration.
        /// </summary>
        public IEnumerable<string> CollectIdentifiers()
        {
            var machineId = ReadFirstLine("/etc/machine-id") ?? ReadFirstLine("/var/lib/dbus/machine-id");
            // The product UUID is read in every case, but yielded only after a machine-id, or
            // alone when there is no machine-id.
            var productUuid = ReadFirstLine("/sys/class/dmi/id/product_uuid");

            if (!string.IsNullOrEmpty(machineId))
            {
                yield return machineId;
                if (!string.IsNullOrEmpty(productUuid))
                {
                    yield return productUuid;
                }
            }
            else if (!string.IsNullOrEmpty(productUuid))
            {
                yield return productUuid;
            }
            else
            {
                foreach (var mac in NetworkFingerprint.GetPhysicalMacAddresses())
                {
                    yield return mac;
                }
            }
        }

        public string GetOsDescription() => System.Runtime.InteropServices.RuntimeInformation.OSDescription;

        private static string? ReadFirstLine(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    // Only the first line is used, trimmed; an empty file gives null through
                    // FirstOrDefault.
                    return File.ReadLines(path).FirstOrDefault()?.Trim();
                }
            }
            catch
            {
                // unreadable (permissions / container) — fall through to the next source.
            }
            return null;
        }
    }
}
