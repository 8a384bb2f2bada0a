using System;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace CyteZo.Core.Security
{
    /// <summary>
    /// Factory. Windows builds use DPAPI (machine scope); other platforms
    /// use a machine-bound protector.
    /// </summary>
    public static class SecretProtector
    {
        // Marker prepended to DPAPI-protected payloads so we can detect
        // already-protected values during upgrade and avoid double-wrapping.
        internal const string Marker = "DPAPI:";

        public static ISecretProtector Create()
        {
            if (OperatingSystem.IsWindows())
            {
                return new WindowsDataProtector();
            }
            return new MachineBoundSecretProtector();
        }
    }

    [SupportedOSPlatform("windows")]
    internal sealed class WindowsDataProtector : ISecretProtector
    {
        public string Protect(string plaintext)
        {
            if (string.IsNullOrEmpty(plaintext))
            {
                return plaintext;
            }

            try
            {
                byte[] data = Encoding.UTF8.GetBytes(plaintext);
                byte[] cipher = ProtectedData.Protect(data, null, DataProtectionScope.LocalMachine);
                return SecretProtector.Marker + Convert.ToBase64String(cipher);
            }
            catch
            {
                // DPAPI should not fail; if it does, the value is kept as is.
                return plaintext;
            }
        }

        public string Unprotect(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                return token;
            }

            // Legacy plaintext (or already-decrypted) input is returned verbatim.
            if (!token.StartsWith(SecretProtector.Marker, StringComparison.Ordinal))
            {
                return token;
            }

            try
            {
                byte[] cipher = Convert.FromBase64String(token.Substring(SecretProtector.Marker.Length));
                byte[] data = ProtectedData.Unprotect(cipher, null, DataProtectionScope.LocalMachine);
                return Encoding.UTF8.GetString(data);
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
