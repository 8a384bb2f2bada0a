/*
 * Covers licence activation, deactivation, metric sync and config storage, against the local
 * portal that PortalFixture starts and names through an environment variable. Each instance gets
 * its own temporary config folder. Several tests write config.json by hand and then load it with a
 * new ConfigurationManager, so they check what is on disk as well as what is in memory.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using CyteZo.Core.Models.Api;
using CyteZo.Core.Platform;
using CyteZo.Core.Security;
using CyteZo.Core.Services;
using CyteZo.Core.Utils;

namespace CyteZo.Core.Portable.Tests;

public class LicenceAndSyncTests : IClassFixture<PortalFixture>, IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("cytezo-cfg-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string ConfigFile => Path.Combine(_dir, ConfigMigration.ConfigFileName);

    // A config that claims an activation whose seal was made with another machine's key.
    private static string ForeignActivation(DateTime changed)
    {
        var config = new ApiConfig { InstanceId = 42, ApiKey = "key-from-elsewhere", ActivationChangedAtUtc = changed };
        // The seal is computed with 32 fresh random bytes, not this machine's key, so verifying it
        // here must fail.
        config.LicenseSeal = Convert.ToBase64String(EntitlementService.Compute(config, RandomNumberGenerator.GetBytes(32)));
        return JsonSerializer.Serialize(config);
    }

    [Fact]
    public async Task Activation_is_refused_with_the_portals_message_and_nothing_is_saved()
    {
        var config = new ConfigurationManager(_dir);
        // The key has a valid shape, so the request reaches the portal, which answers 404. Its
        // message text is passed through unchanged.
        var res = await new CyteZoApiClient(config).ActivateLicenseAsync("FSP-1234-5678-9ABC",
            FingerprintGenerator.Generate(), FingerprintGenerator.GetHostname(), FingerprintGenerator.GetOsVersion());

        Assert.False(res.Success);
        Assert.Equal(404, res.StatusCode);
        Assert.Equal("This licence key is not known to the portal.", res.Message);
        Assert.False(config.Config.IsInstanceRegistered);
        Assert.Null(config.Config.LicenseSeal);
        // A refused activation does not even create the config file.
        Assert.False(File.Exists(ConfigFile));
    }

    [Fact]
    public async Task Sync_without_a_licence_is_NotLicensed_and_sends_nothing()
    {
        var config = new ConfigurationManager(_dir);
        var sync = new MetricSyncService(config, new CyteZoApiClient(config), new DefaultVolumeProvider());

        var res = await sync.ReportSnapshotAsync();

        Assert.False(res.Success);
        Assert.Equal(MetricSyncService.SyncOutcome.NotLicensed, res.Outcome);
        // No report is sent without a licence, so there is no sync time and no reported volume.
        Assert.Null(config.Config.LastSyncTime);
        Assert.Empty(config.Config.LastReported);
    }

    [Fact]
    public void Deactivate_clears_the_instance_from_the_saved_config()
    {
        // The activation is dated three days back, so the fresh timestamp checked below can only
        // come from ClearInstance.
        File.WriteAllText(ConfigFile, ForeignActivation(DateTime.UtcNow.AddDays(-3)));
        var config = new ConfigurationManager(_dir);

        config.ClearInstance();

        JsonObject saved = JsonNode.Parse(File.ReadAllText(ConfigFile))!.AsObject();
        // The JsonNode indexer returns null both for a missing property and for a JSON null, so
        // either form passes.
        Assert.Null(saved["InstanceId"]);
        Assert.Null(saved["ApiKey"]);
        Assert.Null(saved["LicenseSeal"]);
        Assert.True(saved["ActivationChangedAtUtc"]!.GetValue<DateTime>() > DateTime.UtcNow.AddMinutes(-1));
        Assert.False(new ConfigurationManager(_dir).Config.IsInstanceRegistered);
    }

    [Fact]
    public void A_change_saved_by_the_window_survives_a_later_save_of_the_service()
    {
        // Two managers share one folder, as the window and the background service would.
        var window = new ConfigurationManager(_dir);
        var service = new ConfigurationManager(_dir);

        window.UpdateConfig(c => { c.AutoSyncEnabled = false; c.MonitoredVolumes = ["/data"]; });
        service.UpdateConfig(c => c.LastSyncTime = DateTime.UtcNow);

        ApiConfig saved = new ConfigurationManager(_dir).Config;
        Assert.False(saved.AutoSyncEnabled);
        Assert.Equal(["/data"], saved.MonitoredVolumes);
        Assert.NotNull(saved.LastSyncTime);
        // The service's manager loaded its values before the window saved. After its own update it
        // still shows the window's values, so an update merges with the file rather than writing
        // back a stale copy.
        Assert.False(service.Config.AutoSyncEnabled);
    }

    [Fact]
    public void A_seal_made_on_another_machine_does_not_verify_and_does_not_activate()
    {
        File.WriteAllText(ConfigFile, ForeignActivation(DateTime.UtcNow));
        var raw = JsonSerializer.Deserialize<ApiConfig>(File.ReadAllText(ConfigFile))!;

        Assert.False(EntitlementService.VerifySeal(raw));
        Assert.False(new ConfigurationManager(_dir).Config.IsInstanceRegistered);
    }

    [Fact]
    public void Thresholds_and_the_maximum_gap_decide_whether_a_tick_reports()
    {
        // The last report had 500 GiB free out of 1000 GiB, one hour ago. Due captures config, so
        // each later change to it applies to the next calls.
        const long gib = 1L << 30, total = 1000 * gib;
        var now = DateTime.UtcNow;
        var config = new ApiConfig
        {
            LastSyncTime = now.AddHours(-1),
            LastReported = { new ReportedVolume { Identifier = "/", TotalBytes = total, FreeBytes = 500 * gib } },
        };
        bool Due(long free, DateTime at, string id = "/") => MetricSyncService.IsReportDue(config,
            new[] { new VolumeInfo { Identifier = id, TotalBytes = total, FreeBytes = free } }, at, StringComparer.Ordinal);

        Assert.False(Due(500 * gib, now));                        // unchanged
        Assert.False(Due(500 * gib - gib / 2, now));              // 0.5 GiB, 0.05 %: below both thresholds
        Assert.True(Due(500 * gib - gib, now));                   // free space moved by 1 GiB
        // A 100 GiB byte threshold takes the byte rule out, so the next two cases test only the
        // share of total size. 5 GiB is 0.5 points of 1000 GiB and reports; 4 GiB is 0.4 points
        // and does not.
        config.ChangeFreeBytesThreshold = 100 * gib;
        Assert.True(Due(500 * gib - 5 * gib, now));               // 0.5 percentage points of usage
        Assert.False(Due(500 * gib - 4 * gib, now));
        Assert.True(Due(500 * gib, now.AddHours(23.5)));          // 24.5 h since the last report
        Assert.True(Due(500 * gib, now, "/data"));                // another volume
        config.LastSyncTime = null;
        Assert.True(Due(500 * gib, now));                         // never reported
    }

    [Fact]
    public void Secret_round_trips_and_the_api_key_is_stored_protected()
    {
        ISecretProtector protector = SecretProtector.Create();
        string token = protector.Protect("s3cret-value");
        Assert.NotEqual("s3cret-value", token);
        Assert.Equal("s3cret-value", protector.Unprotect(token));
        // A token with its end altered unprotects to an empty string instead of throwing.
        Assert.Equal(string.Empty, protector.Unprotect(token[..^4] + "AAA="));

        new ConfigurationManager(_dir).UpdateConfig(c => c.ApiKey = "s3cret-value");
        // The plain key must not appear in the file, yet a new manager reads it back in plain
        // form.
        Assert.DoesNotContain("s3cret-value", File.ReadAllText(ConfigFile));
        Assert.Equal("s3cret-value", new ConfigurationManager(_dir).Config.ApiKey);
    }

    [Fact]
    public void Migration_keeps_the_better_copy()
    {
        string legacy = Directory.CreateDirectory(Path.Combine(_dir, "old")).FullName;
        string target = Path.Combine(_dir, "new");
        string plain = JsonSerializer.Serialize(new ApiConfig { Locale = "fr" });
        string withKey = JsonSerializer.Serialize(new ApiConfig { Locale = "it", RegistrationKey = "FSP-KEY" });
        // Writes both copies, runs the migration as if no service were installed, and returns the
        // target's text. It then resets both folders so the next call starts clean. The exact
        // string match shows that the winning copy is kept unchanged.
        string Run(string old, string current)
        {
            Directory.CreateDirectory(target);
            File.WriteAllText(Path.Combine(legacy, "config.json"), old);
            File.WriteAllText(Path.Combine(target, "config.json"), current);
            var outcome = ConfigMigration.Run(legacy, target, ServiceConfigLocation.NotInstalled);
            Assert.Equal(ConfigMigration.Result.Reconciled, outcome.Status);
            Assert.True(File.Exists(Path.Combine(legacy, "config.json.migrated")));
            string kept = File.ReadAllText(Path.Combine(target, "config.json"));
            Directory.Delete(legacy, true);
            Directory.Delete(target, true);
            Directory.CreateDirectory(legacy);
            return kept;
        }

        // The older copy with a registration key beats a newer plain one.
        Assert.Equal(withKey, Run(withKey, plain));                         // higher activation rank wins
        if (!MachineKey.FingerprintIsDegraded)
        {
            Assert.Equal(plain, Run(ForeignActivation(DateTime.UtcNow), plain)); // a foreign activation loses
        }
    }
}
