using System;
using System.Security.Cryptography;
using System.Text;

namespace CyteZo.Core.Security
{
    /// <summary>
    /// Non-Windows protector: AES-GCM under a key derived from this machine's identifiers
    /// (<see cref="MachineKey"/>), so a copied configuration does not reveal its secrets elsewhere.
    /// </summary>
    public sealed class MachineBoundSecretProtector : ISecretProtector
    {
        // Marker prepended to protected payloads, like SecretProtector.Marker for DPAPI.
        internal const string Marker = "MBK1:";

        private const int NonceSize = 12;
        private const int TagSize = 16;

        public string Protect(string plaintext)
        {
            if (string.IsNullOrEmpty(plaintext))
            {
                return plaintext;
            }

            byte[] data = Encoding.UTF8.GetBytes(plaintext);
            byte[] payload = new byte[NonceSize + TagSize + data.Length];
            Span<byte> nonce = payload.AsSpan(0, NonceSize);
            RandomNumberGenerator.Fill(nonce);
            using var aes = new AesGcm(Key(), TagSize);
            aes.Encrypt(nonce, data, payload.AsSpan(NonceSize + TagSize), payload.AsSpan(NonceSize, TagSize));
            return Marker + Convert.ToBase64String(payload);
        }

        public string Unprotect(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                return token;
            }

            // Legacy plaintext (or already-decrypted) input is returned verbatim.
            if (!token.StartsWith(Marker, StringComparison.Ordinal))
            {
                return token;
            }

            try
            {
                byte[] payload = Convert.FromBase64String(token.Substring(Marker.Length));
                byte[] data = new byte[payload.Length - NonceSize - TagSize];
                using var aes = new AesGcm(Key(), TagSize);
                aes.Decrypt(payload.AsSpan(0, NonceSize), payload.AsSpan(NonceSize + TagSize), payload.AsSpan(NonceSize, TagSize), data);
                return Encoding.UTF8.GetString(data);
            }
            catch
            {
                // Tampered, truncated or protected on another machine.
                return string.Empty;
            }
        }

        private static byte[] Key() => HMACSHA256.HashData(MachineKey.Key, Encoding.UTF8.GetBytes("CyteZo secret protector"));
    }
}
