/*
 * Opens the settings tab of AppShell with a fresh config folder and one fixed volume, and runs
 * with the local portal from PortalFixture. It checks that theme, language, sync and volume
 * choices show in the window and reach the saved config, and that licence and sync errors appear
 * in their cards. Saved values are read back through a new ConfigurationManager on the same
 * folder.
 */
using CyteZo.App;
using CyteZo.Core.Platform;
using CyteZo.Core.Services;
using CyteZo.Core.Utils;
using CyteZo.Core.Portable.Tests;
using Microsoft.Extensions.DependencyInjection;

namespace CyteZo.Desktop.Tests;

/// <summary>
/// Shares the AppShell collection with the scan screen tests, so they never run in parallel with
/// them.
/// </summary>
[Collection("AppShell")]
public sealed class SettingsScreenTests : BunitContext, IClassFixture<PortalFixture>
{
    private readonly string _cfgDir = Directory.CreateTempSubdirectory("cytezo-settings-").FullName;
    private const string Volume = "/data";

    private sealed class OneVolume : IVolumeProvider
    {
        public IReadOnlyList<VolumeInfo> GetVolumes() => [new VolumeInfo { Identifier = Volume, FileSystem = "ext4", TotalBytes = 100 << 20, FreeBytes = 40 << 20 }];
        /// <summary>
        /// Trailing slashes are trimmed ("/data/" becomes "/data"), but "/" is kept, since trimming
        /// it would leave nothing.
        /// </summary>
        public string Normalize(string identifier) => identifier.TrimEnd('/') is { Length: > 0 } t ? t : identifier;
        public StringComparer IdentifierComparer => StringComparer.Ordinal;
    }

    public SettingsScreenTests(PortalFixture _)
    {
        Services.AddCyteZoServices();
        Services.AddSingleton(new ConfigurationManager(_cfgDir));
        Services.AddSingleton<IVolumeProvider>(new OneVolume());
        JSInterop.Mode = JSRuntimeMode.Loose;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        Directory.Delete(_cfgDir, true);
    }

    private IRenderedComponent<AppShell> Settings()
    {
        var cut = Render<AppShell>();
        cut.Find(".tab[title=Einstellungen]").Click();
        return cut;
    }

    private static string Text(AngleSharp.Dom.IElement e) => string.Join(' ', e.TextContent.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    private AngleSharp.Dom.IElement Card(IRenderedComponent<AppShell> cut, string title) =>
        cut.FindAll(".card").First(c => c.QuerySelector("h2")?.TextContent == title);

    [Fact]
    public void Dark_toggle_switches_the_whole_window()
    {
        var cut = Settings();
        cut.Find(".toggle[title]").Click();
        Assert.Contains("dark", cut.Find(".app").ClassName);
        Assert.Contains("on", cut.Find(".toggle[title]").ClassName);
    }

    [Fact]
    public void Language_switch_changes_the_texts_and_is_kept_for_the_next_start()
    {
        var cut = Settings();
        cut.FindAll(".btn").First(b => b.TextContent == "FR").Click();
        Assert.Equal("Paramètres", cut.Find(".settings-h h1").TextContent);
        // The locale is saved as soon as the button is clicked, without the save bar.
        Assert.Equal("fr", new ConfigurationManager(_cfgDir).Config.Locale);
    }

    [Fact]
    public void Updates_card_shows_the_version_and_that_this_is_no_installed_copy()
    {
        var cut = Settings();
        var card = Card(cut, "Updates");
        Assert.Contains("Automatische Updates sind in der installierten Version verfügbar.", card.TextContent);
        card.QuerySelector("button")!.Click();
        cut.WaitForAssertion(() => Assert.Contains("Keine Update-Prüfung möglich (Version nicht installiert).", Card(cut, "Updates").TextContent));
    }

    [Fact]
    public void Licence_key_is_checked_here_then_refused_by_the_portal_with_its_message()
    {
        var cut = Settings();
        cut.Find(".up-key .btn").Click();
        // An empty key is rejected in the window before any portal call.
        Assert.Equal("Bitte einen gültigen Lizenzschlüssel eingeben.", cut.Find(".lic-msg").TextContent);

        cut.Find(".up-key input").Change("FSP-1234-5678-9ABC");
        cut.Find(".up-key .btn").Click();
        // The portal's message comes after the window's own prefix.
        cut.WaitForAssertion(() => Assert.Equal("Aktivierung fehlgeschlagen: This licence key is not known to the portal.", cut.Find(".lic-msg").TextContent),
            TimeSpan.FromSeconds(10));
        Assert.Contains("Nicht aktiviert", Card(cut, "Lizenz").TextContent);
        Assert.False(new ConfigurationManager(_cfgDir).Config.IsInstanceRegistered);
    }

    [Fact]
    public void Sync_settings_are_saved_and_sync_now_asks_for_a_licence()
    {
        var cut = Settings();
        var sync = Card(cut, "Synchronisierung");
        sync.QuerySelector(".toggle")!.Click();
        // 1440 minutes, a daily interval, is picked from the card's list.
        Card(cut, "Synchronisierung").QuerySelector("select")!.Change("1440");
        cut.Find(".save-bar .btn").Click();
        var config = new ConfigurationManager(_cfgDir).Config;
        Assert.False(config.AutoSyncEnabled);
        Assert.Equal(1440, config.SyncIntervalMinutes);

        // The last button in the card asks for an immediate sync. Without a licence it only shows
        // a message and records no sync time.
        Card(cut, "Synchronisierung").QuerySelectorAll(".btn").Last().Click();
        cut.WaitForAssertion(() => Assert.Contains("Bitte zuerst eine Lizenz aktivieren.", Card(cut, "Synchronisierung").TextContent));
        Assert.Null(new ConfigurationManager(_cfgDir).Config.LastSyncTime);
    }

    [Fact]
    public void Monitored_volume_choice_survives_a_restart()
    {
        var cut = Settings();
        cut.Find(".vol-row").Click();
        cut.Find(".save-bar .btn").Click();
        Assert.Contains("show", cut.Find(".saved-msg").ClassName);
        Assert.Equal([Volume], new ConfigurationManager(_cfgDir).Config.MonitoredVolumes);

        // A second context on the same config folder plays the role of a restart, so the check
        // mark can only come from the saved file.
        using var again = new BunitContext();
        again.Services.AddCyteZoServices();
        again.Services.AddSingleton(new ConfigurationManager(_cfgDir));
        again.Services.AddSingleton<IVolumeProvider>(new OneVolume());
        again.JSInterop.Mode = JSRuntimeMode.Loose;
        var restarted = again.Render<AppShell>();
        restarted.Find(".tab[title=Einstellungen]").Click();
        Assert.Contains("on", restarted.Find(".vol-row .check").ClassName);
    }

    [Fact]
    public void About_shows_device_id_and_version_and_no_service_card_off_Windows()
    {
        var cut = Settings();
        string about = Text(cut.Find(".card.muted"));
        // The device id shown is the machine fingerprint.
        Assert.Contains(FingerprintGenerator.Generate(), about);
        Assert.Contains("1.0.0", about);
        Assert.DoesNotContain(cut.FindAll(".card h2"), h => h.TextContent == "Hintergrund-Dienst");
    }
}
