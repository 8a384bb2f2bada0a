using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using CyteZo.Core.Platform;
using CyteZo.Core.Utils;

namespace CyteZo.Core.Security
{
    /// <summary>
    /// The key that binds a licence seal and stored secrets to this machine, derived from the
    /// identifiers <see cref="FingerprintGenerator"/> collects.
    /// </summary>
    public static class MachineKey
    {
        private static readonly Lazy<byte[]> _key = new(() => SHA256.HashData(
            Encoding.UTF8.GetBytes("CyteZo machine key|" + string.Join("|", FingerprintGenerator.Identifiers))));

        private static readonly Lazy<bool> _degraded = new(IsDegraded);

        /// <summary>
        /// True when only weak identifiers were found (network adapter addresses, the machine
        /// name): such a key may change with the hardware, so a seal that does not verify is not
        /// taken for one made on another machine.
        /// </summary>
        public static bool FingerprintIsDegraded => _degraded.Value;

        internal static byte[] Key => _key.Value;

        private static bool IsDegraded()
        {
            var weak = new HashSet<string>(NetworkFingerprint.GetPhysicalMacAddresses(), StringComparer.OrdinalIgnoreCase)
            {
                Environment.MachineName,
            };
            return FingerprintGenerator.Identifiers.All(weak.Contains);
        }
    }
}
