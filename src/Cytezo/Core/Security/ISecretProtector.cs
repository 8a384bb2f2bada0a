namespace CyteZo.Core.Security
{
    /// <summary>
    /// Protects a secret for storage on this machine and reads it back in clear.
    /// </summary>
    public interface ISecretProtector
    {
        string Protect(string plaintext);

        /// <summary>Clear text of <paramref name="token"/>; an unprotected value comes back as is, one that can't be read as empty.</summary>
        string Unprotect(string token);
    }
}
