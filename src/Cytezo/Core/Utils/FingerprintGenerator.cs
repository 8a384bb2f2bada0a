using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using CyteZo.Core.Platform;

namespace CyteZo.Core.Utils;

/// <summary>
/// Identifies this machine: the device id (shown for support and sent at activation), the host
/// name and the OS. The identifiers come from the OS's own provider and are read once.
/// </summary>
public static class FingerprintGenerator
{
    private static readonly Lazy<IReadOnlyList<string>> _identifiers = new(Collect);

    private static readonly Lazy<string> _osVersion = new(() =>
    {
        try
        {
            return MachineFingerprintProviderFactory.Create().GetOsDescription();
        }
        catch
        {
            return RuntimeInformation.OSDescription;
        }
    });

    /// <summary>The non-empty identifiers of this machine; the machine name when no source answers.</summary>
    internal static IReadOnlyList<string> Identifiers => _identifiers.Value;

    /// <summary>A stable device id derived from the machine's identifiers.</summary>
    public static string Generate()
    {
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes("CyteZo device|" + string.Join("|", Identifiers)));
        return new Guid(hash.AsSpan(0, 16)).ToString();
    }

    public static string GetHostname() => Environment.MachineName;

    public static string GetOsVersion() => _osVersion.Value;

    private static IReadOnlyList<string> Collect()
    {
        var identifiers = new List<string>();
        try
        {
            foreach (string id in MachineFingerprintProviderFactory.Create().CollectIdentifiers())
            {
                if (!string.IsNullOrWhiteSpace(id))
                {
                    identifiers.Add(id.Trim());
                }
            }
        }
        catch (Exception ex)
        {
            DebugLogger.LogError("Reading the machine identifiers failed", ex);
        }

        return identifiers.Count > 0 ? identifiers : new[] { Environment.MachineName };
    }
}
