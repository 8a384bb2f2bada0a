using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace CyteZo.Core.Platform
{
    /// <summary>Fingerprint source for operating systems other than Windows, macOS and Linux.</summary>
    internal sealed class FallbackFingerprintProvider : IMachineFingerprintProvider
    {
        public IEnumerable<string> CollectIdentifiers()
        {
            // Physical MACs first, then the machine name.
            foreach (var mac in NetworkFingerprint.GetPhysicalMacAddresses())
            {
                yield return mac;
            }
            yield return Environment.MachineName;
        }

        public string GetOsDescription() => RuntimeInformation.OSDescription;
    }
}
