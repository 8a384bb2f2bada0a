using System;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;

namespace CyteZo.Core.Platform
{
    /// <summary>The WMI half of the Windows fingerprint source.</summary>
    internal sealed partial class WindowsFingerprintProvider
    {
        public string GetOsDescription()
        {
            string caption = QuerySingle("SELECT Caption FROM Win32_OperatingSystem", "Caption");
            if (caption.Length == 0)
            {
                return RuntimeInformation.OSDescription;
            }
            return (caption + " " + QuerySingle("SELECT Version FROM Win32_OperatingSystem", "Version")).Trim();
        }

        /// <summary>First non-empty value of <paramref name="property"/> the query yields; empty when WMI has none or fails.</summary>
        private static string QuerySingle(string query, string property)
        {
            try
            {
                using var searcher = new ManagementObjectSearcher(query);
                using ManagementObjectCollection results = searcher.Get();
                foreach (ManagementBaseObject item in results)
                {
                    using (item)
                    {
                        string? value = item[property]?.ToString()?.Trim();
                        if (!string.IsNullOrEmpty(value))
                        {
                            return value;
                        }
                    }
                }
            }
            catch
            {
                // WMI unavailable or the class is missing — the identifier is left out.
            }
            return string.Empty;
        }

        private static string GetMacAddress() => NetworkFingerprint.GetPhysicalMacAddresses().FirstOrDefault() ?? string.Empty;
    }
}
