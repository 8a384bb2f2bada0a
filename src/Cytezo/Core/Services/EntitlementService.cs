using System;
using System.Security.Cryptography;
using System.Text;
using CyteZo.Core.Models.Api;
using CyteZo.Core.Security;

namespace CyteZo.Core.Services;

/// <summary>
/// The machine-bound licence seal: made at activation from the instance the portal granted,
/// keyed by <see cref="MachineKey"/>, so an activation copied from another machine does not verify.
/// </summary>
public static class EntitlementService
{
    /// <summary>True when the config's seal was made on this machine for its instance id and api key (in clear).</summary>
    public static bool VerifySeal(ApiConfig config)
    {
        if (config?.InstanceId is null || string.IsNullOrEmpty(config.ApiKey) || string.IsNullOrEmpty(config.LicenseSeal))
        {
            return false;
        }

        byte[] actual;
        try
        {
            actual = Convert.FromBase64String(config.LicenseSeal);
        }
        catch (FormatException)
        {
            return false;
        }

        return CryptographicOperations.FixedTimeEquals(actual, Compute(config, MachineKey.Key));
    }

    /// <summary>Seals a config the portal has just activated on this machine.</summary>
    internal static void Seal(ApiConfig config) =>
        config.LicenseSeal = Convert.ToBase64String(Compute(config, MachineKey.Key));

    internal static byte[] Compute(ApiConfig config, byte[] machineKey) =>
        HMACSHA256.HashData(machineKey, Encoding.UTF8.GetBytes("CyteZo licence seal|" + config.InstanceId + "|" + config.ApiKey));
}
