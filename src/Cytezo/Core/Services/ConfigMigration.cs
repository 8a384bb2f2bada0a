using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using CyteZo.Core.Models.Api;
using CyteZo.Core.Security;

namespace CyteZo.Core.Services;

/// <summary>
/// Carries the local configuration across the change of its directory.
///
/// <para>The old copy is copied forward, and retired aside once the new one exists.
/// When both copies exist, the one that activates on this machine wins.</para>
/// </summary>
public static class ConfigMigration
{
    /// <summary>File name the configuration store uses; the store itself is the source of truth for it.</summary>
    public const string ConfigFileName = "config.json";

    /// <summary>What the old configuration is named once it is retired.</summary>
    public const string MigratedSuffix = ".migrated";

    /// <summary>What an outranked configuration is named when it is set aside.</summary>
    public const string SupersededSuffix = ".superseded";

    private static readonly Dictionary<string, bool> _verifyCache = new();

    /// <summary>
    /// Copies a legacy configuration into its new home and retires the old copy, so no
    /// existing installation is stranded by the relocation.
    ///
    /// <para>While the service may still be reading the old directory, the configuration
    /// stays there; a better copy from the new location is folded back into it.</para>
    /// </summary>
    public static Outcome Run(string legacyDir, string targetDir, ServiceConfigLocation service)
    {
        if (string.IsNullOrWhiteSpace(targetDir))
        {
            throw new ArgumentException("A target directory is required.", nameof(targetDir));
        }

        service ??= ServiceConfigLocation.Unknown;
        string? legacyFile = null;

        try
        {
            if (string.IsNullOrWhiteSpace(legacyDir) || PathEquals(legacyDir, targetDir))
            {
                return Ok(targetDir, Result.NothingToDo, "same or no legacy directory");
            }

            legacyFile = Path.Combine(legacyDir, ConfigFileName);
            string target = Path.Combine(targetDir, ConfigFileName);

            if (!File.Exists(legacyFile))
            {
                // The old file is gone; an earlier run may have set a better copy aside.
                return RecoverArchived(legacyDir, legacyFile, targetDir, target);
            }

            // While the service may still be reading the old directory, the config stays there.
            if (service.State == ServiceConfigLocation.Kind.Unknown
                || (service.State == ServiceConfigLocation.Kind.Known && PathEquals(service.Directory, legacyDir)))
            {
                string deferredDetail = "service on old directory";
                if (File.Exists(target) && Better(legacyFile, target) == target && !SameContent(legacyFile, target))
                {
                    ArchiveAside(legacyFile, SupersededSuffix);
                    CopyAtomic(target, legacyFile);
                    deferredDetail += "; folded the better config from the new location back into it";
                }

                return Ok(legacyDir, Result.Deferred, deferredDetail);
            }

            Directory.CreateDirectory(targetDir);
            Result status;
            string detail;

            if (File.Exists(target))
            {
                status = Result.Reconciled;

                int legacyRank = ActivationRank(legacyFile);
                int targetRank = ActivationRank(target);
                string rankNote = " (activation rank: old " + legacyRank + ", new " + targetRank + ")";

                if (Better(legacyFile, target) == legacyFile)
                {
                    ArchiveAside(target, SupersededSuffix);
                    CopyAtomic(legacyFile, target);
                    detail = "old config won" + rankNote;
                }
                else
                {
                    detail = "config already at the new location won" + rankNote;
                }
            }
            else
            {
                CopyAtomic(legacyFile, target);
                status = Result.Migrated;
                detail = "copied forward";
            }

            // Failing to archive the old file does not fail the migration; the next run retries.
            try
            {
                ArchiveAside(legacyFile, MigratedSuffix, move: true);
            }
            catch (Exception ex)
            {
                detail += "; old file left in place (" + ex.GetType().Name + ")";
            }

            TryDelete(Path.Combine(legacyDir, ".config.lock"));

            return Ok(targetDir, status, detail);
        }
        catch (Exception ex)
        {
            bool blocked = false;
            try { blocked = legacyFile != null && File.Exists(legacyFile); } catch { }
            return new Outcome
            {
                ActiveDirectory = blocked ? legacyDir : targetDir,
                Status = Result.Failed,
                Error = ex,
            };
        }
    }

    private static Outcome Ok(string dir, Result status, string detail) => new Outcome
    {
        ActiveDirectory = dir,
        Status = status,
        Detail = detail,
    };

    /// <summary>
    /// Handles the case where the old file is gone: a set-aside copy that beats the
    /// current configuration is restored to the new location.
    /// </summary>
    private static Outcome RecoverArchived(string legacyDir, string legacyFile, string targetDir, string target)
    {
        string? archived = BestArchivedCopy(legacyDir, legacyFile);
        if (archived == null)
        {
            return Ok(targetDir, Result.NothingToDo, "no legacy config");
        }

        if (File.Exists(target))
        {
            if (SameContent(archived, target) || Better(archived, target) != archived)
            {
                return Ok(targetDir, Result.NothingToDo, "a set-aside copy exists but does not beat the current config");
            }

            ArchiveAside(target, SupersededSuffix);
        }

        Directory.CreateDirectory(targetDir);
        CopyAtomic(archived, target);
        return Ok(targetDir, Result.Recovered, "restored the activation from " + Path.GetFileName(archived) + ", which an earlier version had renamed aside");
    }

    /// <summary>
    /// The best set-aside copy that names at least a licence, or <c>null</c>.
    /// </summary>
    private static string? BestArchivedCopy(string legacyDir, string legacyFile)
    {
        string? best = null;
        try
        {
            string name = Path.GetFileName(legacyFile);
            foreach (string file in Directory.EnumerateFiles(legacyDir, name + ".*"))
            {
                string suffix = Path.GetFileName(file).Substring(name.Length);
                if (suffix.StartsWith(MigratedSuffix, StringComparison.OrdinalIgnoreCase)
                    || suffix.StartsWith(SupersededSuffix, StringComparison.OrdinalIgnoreCase))
                {
                    if (ActivationRank(file) >= 2)
                    {
                        best = best == null ? file : Better(best, file);
                    }
                }
            }
        }
        catch
        {
            // Unreadable directory is the same as nothing to recover.
        }

        return best;
    }

    /// <summary>
    /// Copies the service's configuration into a directory we are about to treat as
    /// our own, without carrying anything else of the service's across.
    /// </summary>
    public static bool SeedTarget(string sourceDir, string targetDir)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(sourceDir) || string.IsNullOrWhiteSpace(targetDir))
            {
                return false;
            }

            string target = Path.Combine(targetDir, ConfigFileName);
            string source = Path.Combine(sourceDir, ConfigFileName);

            if (!File.Exists(source))
            {
                return File.Exists(target);
            }
            if (File.Exists(target))
            {
                if (Better(source, target) != source || SameContent(source, target))
                {
                    return true;
                }

                ArchiveAside(target, SupersededSuffix);
            }

            Directory.CreateDirectory(targetDir);
            CopyAtomic(source, target);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool SameContent(string first, string second)
    {
        try
        {
            var firstInfo = new FileInfo(first);
            var secondInfo = new FileInfo(second);
            if (!firstInfo.Exists || !secondInfo.Exists || firstInfo.Length != secondInfo.Length)
            {
                return false;
            }

            using FileStream firstStream = File.OpenRead(first);
            using FileStream secondStream = File.OpenRead(second);
            int firstByte;
            do
            {
                firstByte = firstStream.ReadByte();
                if (firstByte != secondStream.ReadByte())
                {
                    return false;
                }
            }
            while (firstByte != -1);

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Picks the better of two configurations. Unless the machine fingerprint is degraded,
    /// a copy whose activation does not verify here loses, and one that verifies wins
    /// unless the other changed its activation later. Then the later activation change,
    /// the higher activation rank and the newer write time decide, in that order.
    /// </summary>
    private static string Better(string a, string b)
    {
        if (!MachineKey.FingerprintIsDegraded)
        {
            bool aForeign = ClaimsActivation(a) && !VerifiesHere(a);
            bool bForeign = ClaimsActivation(b) && !VerifiesHere(b);
            if (aForeign != bForeign)
            {
                return aForeign ? b : a;
            }

            bool aVerifies = VerifiesHere(a);
            bool bVerifies = VerifiesHere(b);
            if (aVerifies != bVerifies)
            {
                DateTime? aVerifiedChange = ActivationChangedAt(a);
                DateTime? bVerifiedChange = ActivationChangedAt(b);
                if (aVerifiedChange.HasValue && bVerifiedChange.HasValue && aVerifiedChange.Value != bVerifiedChange.Value)
                {
                    return aVerifiedChange.Value > bVerifiedChange.Value ? a : b;
                }

                return aVerifies ? a : b;
            }
        }

        DateTime? aChanged = ActivationChangedAt(a);
        DateTime? bChanged = ActivationChangedAt(b);
        if (aChanged.HasValue && bChanged.HasValue && aChanged.Value != bChanged.Value)
        {
            return aChanged.Value > bChanged.Value ? a : b;
        }

        int aRank = ActivationRank(a);
        int bRank = ActivationRank(b);
        if (aRank != bRank)
        {
            return aRank > bRank ? a : b;
        }

        try
        {
            DateTime aWritten = File.GetLastWriteTimeUtc(a);
            DateTime bWritten = File.GetLastWriteTimeUtc(b);
            if (aWritten != bWritten)
            {
                return aWritten > bWritten ? a : b;
            }
        }
        catch
        {
        }

        return a;
    }

    private static bool ClaimsActivation(string path) => ActivationRank(path) >= 3;

    private static bool VerifiesHere(string path)
    {
        string? key;
        try
        {
            key = path + "|" + File.GetLastWriteTimeUtc(path).Ticks + "|" + new FileInfo(path).Length;
        }
        catch
        {
            key = null;
        }

        lock (_verifyCache)
        {
            if (key != null && _verifyCache.TryGetValue(key, out bool cached))
            {
                return cached;
            }

            bool verifies = VerifiesHereUncached(path);
            if (key != null)
            {
                if (_verifyCache.Count > 64)
                {
                    _verifyCache.Clear();
                }

                _verifyCache[key] = verifies;
            }

            return verifies;
        }
    }

    private static bool VerifiesHereUncached(string path)
    {
        try
        {
            ApiConfig? config = JsonSerializer.Deserialize<ApiConfig>(
                File.ReadAllText(path),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (config == null)
            {
                return false;
            }

            config.ApiKey = SecretProtector.Create().Unprotect(config.ApiKey);
            return EntitlementService.VerifySeal(config);
        }
        catch
        {
            return false;
        }
    }

    private static DateTime? ActivationChangedAt(string path)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(path));
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            if (!TryProp(document.RootElement, "ActivationChangedAtUtc", out JsonElement value)
                || value.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            return value.TryGetDateTime(out DateTime changed) ? changed.ToUniversalTime() : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// 0: missing or unreadable; 1: a configuration without a licence; 2: a licence seal,
    /// registration key or API key; 3: an API key together with an instance id.
    /// </summary>
    internal static int ActivationRank(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return 0;
            }

            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(path));
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return 0;
            }

            bool hasInstance = TryProp(root, "InstanceId", out JsonElement instance) && instance.ValueKind == JsonValueKind.Number;
            bool hasApiKey = NonEmpty(root, "ApiKey");
            if (hasInstance && hasApiKey)
            {
                return 3;
            }

            if (NonEmpty(root, "LicenseSeal") || NonEmpty(root, "RegistrationKey") || hasApiKey)
            {
                return 2;
            }

            return 1;
        }
        catch
        {
            return 0;
        }
    }

    private static bool NonEmpty(JsonElement root, string name)
    {
        return TryProp(root, name, out JsonElement value)
            && value.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(value.GetString());
    }

    private static bool TryProp(JsonElement root, string name, out JsonElement value)
    {
        foreach (JsonProperty property in root.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }

        value = default;
        return false;
    }

    internal static void ArchiveAside(string path, string suffix, bool move = false)
    {
        string aside = path + suffix;
        for (int i = 1; File.Exists(aside) && i < 1000; i++)
        {
            aside = path + suffix + "." + i;
        }

        if (move)
        {
            File.Move(path, aside);
            return;
        }

        File.Copy(path, aside);
    }

    private static void CopyAtomic(string source, string destination)
    {
        string temporary = destination + ".migrating";
        File.Copy(source, temporary, true);
        File.Move(temporary, destination, true);
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch
        {
        }
    }

    private static bool PathEquals(string a, string b)
    {
        static string Norm(string path) =>
            Path.GetFullPath(path.Trim()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        StringComparison comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        try
        {
            return string.Equals(Norm(a), Norm(b), comparison);
        }
        catch
        {
            return false;
        }
    }

    public sealed class Outcome
    {
        public string ActiveDirectory { get; init; }

        public Result Status { get; init; }

        public Exception? Error { get; init; }

        public string? Detail { get; init; }

        public override string ToString()
        {
            return Status + " -> " + ActiveDirectory
                + (Detail != null ? " [" + Detail + "]" : "")
                + (Error != null ? " (" + Error.GetType().Name + ": " + Error.Message + ")" : "");
        }
    }

    public enum Result
    {
        NothingToDo = 0,
        Migrated = 1,
        Reconciled = 2,
        Deferred = 3,
        Recovered = 4,
        Failed = 5,
    }
}
