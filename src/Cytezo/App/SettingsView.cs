/*
 * Renders the settings screen as a hand-built render tree and wires its buttons to the app's
 * services for theme, language, updates, licence activation, metric sync, the background service
 * and volume selection. OnInitialized copies persisted configuration into private fields, and
 * OnAfterRenderAsync loads the slow service status after the first paint. The render helpers only
 * read those fields; the event handlers change them and call StateHasChanged. Edits to auto-sync,
 * interval and volumes stay in memory until Save writes them through ConfigurationManager, while
 * locale, licence and sync results take effect at once.
 */
using CyteZo.Core.Platform;
using CyteZo.Core.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace CyteZo.App;

/// <summary>
/// Parameters come from the host page: Dark picks the toggle and header icon, OnToggleTheme is
/// forwarded unchanged, and OnNavigate receives the tab key ("scan" or "settings") when a tab
/// button is clicked.
/// </summary>
public class SettingsView : ComponentBase
{
    [Parameter] public bool Dark { get; set; }

    [Parameter] public EventCallback OnToggleTheme { get; set; }

    [Parameter] public EventCallback<string> OnNavigate { get; set; }

    [Inject]
    private CyteZo.App.Services.UpdateService Updates { get; set; } = default!;

    [Inject]
    private CyteZo.App.Services.BackgroundServiceController SvcCtl { get; set; } = default!;

    [Inject]
    private MetricSyncService Sync { get; set; } = default!;

    [Inject]
    private CyteZo.Core.Services.CyteZoApiClient Api { get; set; } = default!;

    [Inject]
    private IVolumeProvider Volumes { get; set; } = default!;

    [Inject]
    private ConfigurationManager Config { get; set; } = default!;

    [Inject]
    private CyteZo.App.Localization.Localizer Loc { get; set; } = default!;

    /// <summary>
    /// Snapshot of the volume list taken once in OnInitialized; it is not refreshed while the view
    /// stays open.
    /// </summary>
    private List<VolumeInfo> _volumes = new();
    /// <summary>
    /// Licence key text bound to the input; it only changes on the input's change event, so
    /// Activate sees the last committed value.
    /// </summary>
    private string _key = "";
    /// <summary>
    /// Sync interval in minutes, kept to a member of IntervalPresets by OnInitialized and again by
    /// Save.
    /// </summary>
    private int _interval = 60;
    /// <summary>
    /// Holds volume IDs after Norm, compared case-insensitively, so "c:" and "C:" count as one
    /// entry.
    /// </summary>
    private readonly HashSet<string> _monitored = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts as NotInstalled and is replaced by the real status only after the first render, so
    /// the first paint always shows the not-installed pill.
    /// </summary>
    private CyteZo.App.Services.BackgroundServiceController.ServiceStatus _svcStatus = CyteZo.App.Services.BackgroundServiceController.ServiceStatus.NotInstalled;
    // Persistent device ID for customer support identification.
    private string _deviceId = "";
    /// <summary>
    /// Assembly version in three parts, or a dash when the assembly has none.
    /// </summary>
    private string _version = "";
    /// <summary>
    /// Starts as a dash and is replaced by Updates.CurrentVersion in OnInitialized.
    /// </summary>
    private string _updVersion = "—";
    /// <summary>
    /// Text under the update row; OnInitialized sets a default and ApplyUpdateResult overwrites it
    /// once a check result exists.
    /// </summary>
    private string _updStatus = "";

    // Selectable sync intervals in minutes.
    private static readonly int[] IntervalPresets = { 15, 30, 60, 360, 720, 1440 };

    /// <summary>
    /// Runs before the first render and does no awaiting, so every value here must be cheap to
    /// read; the service status is deferred to OnAfterRenderAsync for that reason.
    /// </summary>
    protected override void OnInitialized()
    {
        var cfg = Config.Config;
        _licensed = cfg.IsInstanceRegistered;
        _autoSync = cfg.AutoSyncEnabled;
        _interval = cfg.SyncIntervalMinutes;
        // A stored value outside the presets, such as 45, would match no dropdown option, so it
        // falls back to 60 here; Save applies the same rule.
        if (System.Array.IndexOf(IntervalPresets, _interval) < 0) _interval = 60; // normalise to a preset
        // Used by the sync card's "last sync" row; null renders as a dash.
        _lastSync = cfg.LastSyncTime;

        // Materialised into a list so render passes iterate a fixed set instead of querying the
        // provider again.
        _volumes = Volumes.GetVolumes().ToList();
        // Normalised so different spellings of the same volume match.
        foreach (var m in cfg.MonitoredVolumes ?? new List<string>())
            _monitored.Add(Norm(m));

        // Get persistent device ID for support identification.
        _deviceId = CyteZo.Core.Utils.FingerprintGenerator.Generate();

        // Version taken from the assembly.
        _version = System.Reflection.Assembly.GetExecutingAssembly().GetName()?.Version?.ToString(3) ?? "—";

        // When false, the service card is never rendered and OnAfterRenderAsync skips the status
        // query entirely.
        _svcSupported = SvcCtl.IsSupported;

        // Update section: current version and update status.
        _updVersion = Updates.CurrentVersion;
        // The two default texts distinguish an installation that supports automatic updates from
        // one that does not.
        _updSupported = Updates.IsSupported;
        _updStatus = _updSupported
            ? Loc["Automatische Updates aktiv."]
            : Loc["Automatische Updates sind in der installierten Version verfügbar."];
        // Replays the result of a check that ran before this view was opened; a null result leaves
        // the default text in place.
        ApplyUpdateResult(Updates.LastResult);
    }

    // Query the service status after the first render (avoids blocking in OnInitialized).
    private bool _svcStatusLoaded = false;

    // True when the installed service still uses the legacy configuration folder and needs reinstalling.
    private bool _svcStale;

    /// <summary>
    /// Only the first render with service support queries status; the flag keeps a second
    /// first-render call from querying twice.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender && _svcSupported && !_svcStatusLoaded)
        {
            _svcStatusLoaded = true;
            // GetStatus runs on the thread pool so a slow query does not block the UI thread; the
            // card shows NotInstalled until this returns.
            _svcStatus = await Task.Run(() => SvcCtl.GetStatus());
            // Only an installed service can be stale: it is flagged when the controller says it
            // still points at the legacy configuration directory, which shows the reinstall
            // warning in the service card.
            _svcStale = _svcStatus != CyteZo.App.Services.BackgroundServiceController.ServiceStatus.NotInstalled
                && SvcCtl.NeedsRepointing(ConfigurationManager.LegacyWindowsConfigDirectory);
            // Needed because this runs after rendering; without it the new status would not appear
            // until the next event.
            StateHasChanged();
        }
    }

    /// <summary>
    /// Maps an update check result to the Apply-or-Check button choice and the status text; a null
    /// result changes nothing.
    /// </summary>
    private void ApplyUpdateResult(CyteZo.App.Services.UpdateCheckResult? r)
    {
        if (r == null) return;

        // Only the Available kind switches the row to the install button; every other kind shows
        // the check button.
        _updAvailable = r.Status == CyteZo.App.Services.UpdateCheckResult.Kind.Available;

        // The guards compare the status itself, so any kind not listed, such as a future value,
        // falls to the last arm and gets the "not installed" text.
        _updStatus = r.Status switch
        {
            _ when r.Status == CyteZo.App.Services.UpdateCheckResult.Kind.Available => $"{Loc["Version"]} {r.Version} {Loc["verfügbar."]}",
            _ when r.Status == CyteZo.App.Services.UpdateCheckResult.Kind.UpToDate => Loc["Du verwendest die neueste Version."],
            _ when r.Status == CyteZo.App.Services.UpdateCheckResult.Kind.Failed => Loc["Update-Prüfung fehlgeschlagen."],
            _ => Loc["Keine Update-Prüfung möglich (Version nicht installiert)."]
        };
    }

    /// <summary>
    /// Disables both update buttons and shows a searching text while the check runs, then applies
    /// the returned result.
    /// </summary>
    private async Task CheckUpdate()
    {
        _updBusy = true;
        _updStatus = Loc["Suche nach Updates…"];
        // Forces the busy text onto the screen before the awaited check starts.
        StateHasChanged();
        var r = await Updates.CheckAsync();
        _updBusy = false;
        ApplyUpdateResult(r);
        StateHasChanged();
    }

    /// <summary>
    /// Starts installing the update; the catch path clears the busy flag and appends the exception
    /// message to the failure text so the user can retry.
    /// </summary>
    private async Task ApplyUpdate()
    {
        _updBusy = true;
        _updStatus = Loc["Update wird installiert…"];
        StateHasChanged();
        try { await Updates.ApplyAsync(); }
        catch (Exception ex) { _updBusy = false; _updStatus = Loc["Update fehlgeschlagen: "] + ex.Message; StateHasChanged(); }
    }

    /// <summary>
    /// Switches the live culture first so the next render is already translated, then persists the
    /// code so it survives a restart.
    /// </summary>
    private void SetLocale(string code)
    {
        Loc.SetCulture(code);
        Config.UpdateConfig(c => c.Locale = code);
    }

    /// <summary>
    /// Traced values: 15 gives "15" plus the minutes word, 60 gives "1" plus the singular hour
    /// word, 360 gives 360 / 60 = 6 with the plural word, and 1440 gives 24.
    /// </summary>
    private string IntervalLabel(int m) => m >= 60
        ? (m == 60 ? $"1 {Loc["Stunde"]}" : $"{m / 60} {Loc["Stunden"]}")
        : $"{m} {Loc["Minuten"]}";

    /// <summary>
    /// Every comparison against _monitored goes through this so stored and live identifiers share
    /// one spelling.
    /// </summary>
    private string Norm(string id) => Volumes.Normalize(id);

    // Human-readable volume kind.
    private static string CapOf(VolumeInfo v) => string.IsNullOrEmpty(v.FileSystem) ? "Volume" : v.FileSystem!;

    /// <summary>
    /// Mirrors the persisted registration flag; it drives which licence view appears and whether
    /// the Pro cards are locked, and SyncNow and Deactivate can clear it.
    /// </summary>
    private bool _licensed;
    /// <summary>
    /// Licence result text; _licOk decides whether it is coloured as success or danger.
    /// </summary>
    private string? _licMsg;
    private bool _licOk;
    /// <summary>
    /// Disables the Activate button while an activation request is in flight.
    /// </summary>
    private bool _busy;

    // ---------- Sync & licence behaviour ----------
    private bool _autoSync;
    /// <summary>
    /// Refreshed from configuration after a sync because ReportSnapshotAsync stores the time there.
    /// </summary>
    private DateTime? _lastSync;
    /// <summary>
    /// Drives the "saved" indicator; any toggle clears it until Save runs again.
    /// </summary>
    private bool _saved;
    /// <summary>
    /// _syncBusy disables the send button; _syncOk and _syncMsg form the result line shown under
    /// the card.
    /// </summary>
    private bool _syncBusy;
    private bool _syncOk;
    private string? _syncMsg;

    // ---------- Background service (Windows) ----------
    private bool _svcSupported;
    /// <summary>
    /// Same busy, ok and message pattern as sync, used by install and uninstall.
    /// </summary>
    private bool _svcBusy;
    private bool _svcOk;
    private string? _svcMsg;

    // ---------- Updates (Velopack) ----------
    private bool _updAvailable;
    /// <summary>
    /// _updBusy disables whichever update button is shown and switches the check button's label.
    /// </summary>
    private bool _updBusy;
    private bool _updSupported;

    /// <summary>
    /// Only flips the in-memory flag; nothing is persisted until Save, which is why the saved
    /// indicator is reset.
    /// </summary>
    private void ToggleAutoSync() { _autoSync = !_autoSync; _saved = false; }

    /// <summary>
    /// Sends one measurement now and turns the outcome into a localized message; exceptions become
    /// the message text instead of escaping the handler.
    /// </summary>
    private async Task SyncNow()
    {
        // Clears the old message and renders the busy label before the await.
        _syncBusy = true; _syncMsg = null; StateHasChanged();
        try
        {
            var res = await Sync.ReportSnapshotAsync();
            // Read back from configuration rather than from the result, because the sync service
            // writes the timestamp there.
            _lastSync = Config.Config.LastSyncTime; // ReportSnapshotAsync persisted it
            _syncOk = res.Success;
            // Each known outcome has its own text; anything else, including unlisted outcomes,
            // shows the generic failure text.
            _syncMsg = res.Outcome switch
            {
                MetricSyncService.SyncOutcome.Sent => Loc["Messpunkt gesendet."],
                MetricSyncService.SyncOutcome.NotLicensed => Loc["Bitte zuerst eine Lizenz aktivieren."],
                MetricSyncService.SyncOutcome.NoData => Loc["Keine Volumes zum Melden."],
                MetricSyncService.SyncOutcome.Invalidated => Loc["Lizenz nicht mehr gültig. Bitte neu aktivieren."],
                _ => Loc["Senden fehlgeschlagen."]
            };
            // An invalidated licence locks the Pro cards on the next render without waiting for a
            // restart.
            if (res.Outcome == MetricSyncService.SyncOutcome.Invalidated) _licensed = false;
        }
        catch (Exception ex) { _syncOk = false; _syncMsg = ex.Message; }
        finally { _syncBusy = false; StateHasChanged(); }
    }

    /// <summary>
    /// Saves pending settings, copies the current configuration into the shared service folder,
    /// installs the service, then reports the result and the refreshed status.
    /// </summary>
    private async Task InstallService()
    {
        _svcBusy = true; _svcMsg = null; StateHasChanged();
        try
        {
            // Must run before SeedTarget, otherwise unsaved interval or volume changes would not
            // be copied into the service folder.
            Save(); // make sure settings (interval, volumes) are on disk before adopting
            // The service runs from a fixed shared folder. Copy the current config there
            // so its volume selection and sync settings carry over.
            var target = ConfigurationManager.DefaultConfigDirectory;
            // Copies from this app's own configuration directory into the fixed service directory;
            // when the two are the same folder the app and service already share one.
            ConfigMigration.SeedTarget(Config.GetConfigDirectory(), target);
            // Returns a success flag and an error text; the error text is only shown on failure.
            var (ok, err) = await SvcCtl.InstallAsync(target);
            // Queried again even on failure, so the pill reflects whatever state the install left
            // behind.
            _svcStatus = SvcCtl.GetStatus();
            _svcOk = ok;
            _svcMsg = ok ? Loc["Hintergrund-Dienst installiert und gestartet."] : Loc["Installation fehlgeschlagen:"] + " " + err;
            if (ok)
            {
                // A fresh install points at the current directory, so the legacy-folder warning no
                // longer applies.
                _svcStale = false;
                // Paths are compared without trailing slashes and case-insensitively, so
                // "C:\Data\" and "c:\data" count as the same folder; only a real difference adds
                // the restart hint, since the app is then still using another folder.
                if (!string.Equals(Config.GetConfigDirectory().TrimEnd('\\', '/'), target.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                    _svcMsg += " " + Loc["Bitte CyteZo einmal neu starten."];
            }
        }
        catch (Exception ex) { _svcOk = false; _svcMsg = ex.Message; }
        finally { _svcBusy = false; StateHasChanged(); }
    }

    /// <summary>
    /// Removes the service and refreshes status the same way as install, clearing the stale warning
    /// only on success.
    /// </summary>
    private async Task UninstallService()
    {
        _svcBusy = true; _svcMsg = null; StateHasChanged();
        try
        {
            var (ok, err) = await SvcCtl.UninstallAsync();
            _svcStatus = SvcCtl.GetStatus();
            _svcOk = ok;
            if (ok) _svcStale = false;
            _svcMsg = ok ? Loc["Hintergrund-Dienst entfernt."] : Loc["Entfernen fehlgeschlagen:"] + " " + err;
        }
        catch (Exception ex) { _svcOk = false; _svcMsg = ex.Message; }
        finally { _svcBusy = false; StateHasChanged(); }
    }

    /// <summary>
    /// HashSet.Add returns false when the ID is already present, so a second click on the same
    /// volume removes it; this makes one call act as a toggle.
    /// </summary>
    private void ToggleVol(string id)
    {
        var n = Norm(id);
        if (!_monitored.Add(n)) _monitored.Remove(n);
        _saved = false;
    }

    /// <summary>
    /// Writes the three edited settings in one UpdateConfig call; locale and licence are stored by
    /// their own handlers.
    /// </summary>
    private void Save()
    {
        Config.UpdateConfig(c =>
        {
            c.AutoSyncEnabled = _autoSync;
            // Re-checks the preset rule so a value from the select that is not a preset is stored
            // as 60.
            c.SyncIntervalMinutes = Array.IndexOf(IntervalPresets, _interval) >= 0 ? _interval : 60;
            // Stores normalized IDs; an empty set is saved as an empty list.
            c.MonitoredVolumes = _monitored.ToList();
        });
        _saved = true;
    }

    /// <summary>
    /// Validates the key, sends it with this machine's fingerprint, hostname and OS version to the
    /// activation API, and on success may push a first measurement.
    /// </summary>
    private async Task Activate()
    {
        // Rejects null, blank and any key shorter than six characters after trimming: "  ab12c "
        // trims to "ab12c", length 5, and is refused without a request or busy state.
        if (string.IsNullOrWhiteSpace(_key) || _key.Trim().Length < 6)
        {
            _licOk = false;
            _licMsg = Loc["Bitte einen gültigen Lizenzschlüssel eingeben."];
            return;
        }

        // Set after validation so an invalid key never leaves the button disabled.
        _busy = true;
        _licMsg = null;
        StateHasChanged();

        try
        {
            var fp = CyteZo.Core.Utils.FingerprintGenerator.Generate();
            var hostname = CyteZo.Core.Utils.FingerprintGenerator.GetHostname();
            var osVersion = CyteZo.Core.Utils.FingerprintGenerator.GetOsVersion();
            // The key is sent trimmed, matching the length check above.
            var res = await Api.ActivateLicenseAsync(_key.Trim(), fp, hostname, osVersion);

            _licOk = res.Success;
            if (res.Success)
            {
                _licensed = true;
                _licMsg = Loc["Lizenz erfolgreich aktiviert. Willkommen bei"] + " CyteZo Pro!";
                // Renders the licensed view before the possibly slow first upload below.
                StateHasChanged(); // show the Pro UI immediately — the first upload can take a while

                // Send the instance's first measurement straight away so the portal dashboard
                // shows data on activation, instead of waiting for the next interval tick or the
                // next app start. Bounded to ~6 s so a slow upload can never stall the UI; the
                // continuous schedule picks up from here. Only when auto-sync is on.
                if (Config.Config.AutoSyncEnabled)
                {
                    try
                    {
                        // Reads AutoSyncEnabled from persisted configuration, so an unsaved toggle
                        // in the sync card does not count here.
                        var snapshot = Sync.ReportSnapshotAsync();
                        // Races the upload against a six-second delay; if the delay wins, the
                        // message gets no extra sentence and the upload task keeps running on its
                        // own.
                        var done = await Task.WhenAny(snapshot, Task.Delay(TimeSpan.FromSeconds(6)));
                        // Reading Result is only reached when the snapshot task has already
                        // finished, so it does not block.
                        if (done == snapshot && snapshot.Result.Success)
                        {
                            _lastSync = Config.Config.LastSyncTime;
                            _licMsg = _licMsg + " " + Loc["Erster Messpunkt ans Portal gemeldet."];
                        }
                    }
                    catch { /* non-fatal — licence stays */ }
                }
            }
            else
            {
                // On an API failure the server's message is appended to the failure prefix.
                _licMsg = Loc["Aktivierung fehlgeschlagen:"] + " " + res.Message;
            }
        }
        catch (Exception ex)
        {
            // Network or API exceptions surface as the raw exception message.
            _licOk = false;
            _licMsg = ex.Message;
        }
        finally
        {
            // Reset only here, so every path past validation re-enables the Activate button.
            _busy = false;
        }
    }

    /// <summary>
    /// Clears the stored instance first, then resets the UI so the key field and old messages are
    /// empty.
    /// </summary>
    private void Deactivate()
    {
        Config.ClearInstance();
        _licensed = false;
        _licMsg = null;
        _key = "";
    }

    /// <summary>
    /// Opens the shop page in the system browser; any failure to start a process is silently
    /// ignored.
    /// </summary>
    private void OpenStore()
    {
        try
        {
            // Windows opens the URL through the shell; other systems pass it as an argument to
            // "open" on macOS or "xdg-open" elsewhere.
            var psi = OperatingSystem.IsWindows() ? new System.Diagnostics.ProcessStartInfo("https://shop.example") { UseShellExecute = true }
                   : new System.Diagnostics.ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open", "https://shop.example");
            System.Diagnostics.Process.Start(psi);
        }
        catch { /* ignore */ }
    }

    // ---------- Layout ----------

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Each card is drawn inside its own region at a fixed outer sequence number, so the inner
        // numbers of different cards never collide and the diff can match cards across renders.
        RenderAppBar(builder, 0);

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "settings-scroll");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "settings");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "settings-h");
        builder.OpenElement(7, "h1");
        builder.AddContent(8, Loc["Einstellungen"]);
        builder.CloseElement();
        builder.OpenElement(9, "p");
        builder.AddContent(10, Loc["Erscheinungsbild, Lizenz, Synchronisierung und überwachte Volumes verwalten."]);
        builder.CloseElement();
        builder.CloseElement();

        // Cards appear top to bottom in this order; the save bar sits after the volumes card,
        // which holds the last settings it persists.
        RenderAppearanceCard(builder, 11);
        RenderLanguageCard(builder, 12);
        RenderUpdatesCard(builder, 13);
        RenderLicenseCard(builder, 14);
        RenderSyncCard(builder, 15);
        // The service card is skipped entirely when unsupported; because it lives in its own
        // region, leaving out sequence 16 does not disturb the cards around it.
        if (_svcSupported) RenderServiceCard(builder, 16);
        RenderVolumesCard(builder, 17);
        RenderSaveBar(builder, 18);
        RenderAboutCard(builder, 19);

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Static brand markup plus two tab buttons; the settings tab carries the "active" class
    /// because this view is the settings page.
    /// </summary>
    private void RenderAppBar(RenderTreeBuilder b, int seq)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "header");
        b.AddAttribute(1, "class", "appbar settings-bar");
        // Added as raw markup, so it is never diffed element by element.
        b.AddMarkupContent(2, "<div class=\"brand\"><span class=\"brand-mark\"><img src=\"assets/cytezo-mark.svg\" alt=\"CyteZo\"></span> <span class=\"brand-name\">CyteZo</span></div><div class=\"appbar-spacer\"></div>");
        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "tabs");
        AddTab(b, 5, "tab", Loc["Scan"], "radar", "scan");
        AddTab(b, 6, "tab active", Loc["Einstellungen"], "settings", "settings");
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// One navigation tab whose click passes the tab's target key to OnNavigate.
    /// </summary>
    private void AddTab(RenderTreeBuilder b, int seq, string cssClass, string title, string icon, string target)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "button");
        b.AddAttribute(1, "class", cssClass);
        b.AddAttribute(2, "title", title);
        // The lambda captures target per call, so each tab reports its own key.
        b.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnNavigate.InvokeAsync(target)));
        AddIcon(b, 4, icon, 17);
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Theme card: the icon and toggle state come from the Dark parameter, and the click goes
    /// straight to the host's callback.
    /// </summary>
    private void RenderAppearanceCard(RenderTreeBuilder b, int seq)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "card");
        AddCardHeader(b, 2, Dark ? "moon" : "sun", Loc["Erscheinungsbild"], Loc["Helles oder dunkles Design."]);
        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "card-b");
        AddRowLine(b, 5, Loc["Dunkles Design"], Loc["Dunkle Oberfläche für wenig Umgebungslicht."], control =>
        {
            control.OpenElement(0, "button");
            // The "on" class draws the toggle as switched on; the state itself lives in the host.
            control.AddAttribute(1, "class", "toggle " + (Dark ? "on" : ""));
            control.AddAttribute(2, "title", Loc["Design umschalten"]);
            control.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnToggleTheme));
            control.AddMarkupContent(4, "<i></i>");
            control.CloseElement();
        });
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// One button per culture from Localizer.Cultures; clicking calls SetLocale and the active
    /// culture is highlighted.
    /// </summary>
    private void RenderLanguageCard(RenderTreeBuilder b, int seq)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "card");
        AddCardHeader(b, 2, "network", Loc["Sprache"], Loc["Sprache der Benutzeroberfläche."]);
        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "card-b");
        AddRowLine(b, 5, Loc["Anzeigesprache"], Loc["Deutsch, Français, Italiano, English."], control =>
        {
            control.OpenElement(0, "div");
            control.AddAttribute(1, "style", "display:flex; gap:6px");
            // The same sequence numbers 2 to 6 repeat on each loop pass, which Blazor accepts
            // inside loops.
            foreach (var culture in CyteZo.App.Localization.Localizer.Cultures)
            {
                // Copied to a local so each button's click captures its own culture code.
                var code = culture.Code;
                control.OpenElement(2, "button");
                // The button is highlighted only when its code equals the current culture exactly.
                control.AddAttribute(3, "class", "btn " + (Loc.Culture == code ? "btn-primary" : ""));
                control.AddAttribute(4, "style", "padding:6px 12px");
                control.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetLocale(code)));
                control.AddContent(6, code.ToUpperInvariant());
                control.CloseElement();
            }
            control.CloseElement();
        });
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Shows the installed version with either an Install button, when an update is available, or a
    /// Check button otherwise.
    /// </summary>
    private void RenderUpdatesCard(RenderTreeBuilder b, int seq)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "card");
        AddCardHeader(b, 2, "sync", "Updates", Loc["Programmversion und automatische Aktualisierung."]);
        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "card-b");
        AddRowLine(b, 5, "CyteZo " + _updVersion, _updStatus, control =>
        {
            // The two branches use separate sequence ranges, 0 to 8 and 9 to 13, so switching
            // between them replaces the button instead of patching one into the other.
            if (_updAvailable)
            {
                control.OpenElement(0, "button");
                control.AddAttribute(1, "class", "btn btn-primary");
                control.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyUpdate));
                // A false value makes Blazor leave the disabled attribute out, so the button is
                // enabled when not busy.
                control.AddAttribute(3, "disabled", _updBusy);
                AddIcon(control, 4, "sync", 15);
                control.AddContent(8, " " + Loc["Aktualisieren & neu starten"]);
                control.CloseElement();
            }
            else
            {
                control.OpenElement(9, "button");
                control.AddAttribute(10, "class", "btn");
                control.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CheckUpdate));
                control.AddAttribute(12, "disabled", _updBusy);
                control.AddContent(13, _updBusy ? Loc["Suche…"] : Loc["Nach Updates suchen"]);
                control.CloseElement();
            }
        });
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// The header pill shows the licence state; the body shows either the active-licence panel with
    /// Deactivate or the upsell panel with the key input and buy button.
    /// </summary>
    private void RenderLicenseCard(RenderTreeBuilder b, int seq)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "card");
        AddCardHeader(b, 2, "spark", Loc["Lizenz"], Loc["Status deiner CyteZo-Aktivierung."], aside =>
        {
            aside.OpenElement(0, "div");
            aside.AddAttribute(1, "style", "margin-left:auto");
            // The two pills use different sequence numbers so a licence change replaces one pill
            // with the other.
            if (_licensed)
                AddPill(aside, 2, "pill ok", "check", 14, 2.6, " CyteZo Pro " + Loc["aktiv"]);
            else
                AddPill(aside, 3, "pill warn", "lock", 13, null, " " + Loc["Nicht aktiviert"]);
            aside.CloseElement();
        });

        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "card-b");
        // The licensed branch uses sequences 5 to 22 and the unlicensed branch 30 to 77, keeping
        // the two layouts apart in the diff.
        if (_licensed)
        {
            b.OpenElement(5, "div");
            b.AddAttribute(6, "class", "lic-active");
            b.OpenElement(7, "span");
            b.AddAttribute(8, "class", "lic-ic");
            AddIcon(b, 9, "check", 22, 2.6);
            b.CloseElement();
            b.OpenElement(13, "div");
            b.AddAttribute(14, "style", "flex:1");
            b.AddMarkupContent(15, "<div class=\"lic-t\">CyteZo Pro</div>");
            b.OpenElement(16, "div");
            b.AddAttribute(17, "class", "lic-s");
            b.AddContent(18, Loc["Hintergrund-Synchronisierung und Portal-Metriken sind freigeschaltet."]);
            b.CloseElement();
            b.CloseElement();
            b.OpenElement(19, "button");
            b.AddAttribute(20, "class", "btn btn-ghost");
            b.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Deactivate));
            b.AddContent(22, Loc["Deaktivieren"]);
            b.CloseElement();
            b.CloseElement();
        }
        else
        {
            b.OpenElement(30, "div");
            b.AddAttribute(31, "class", "upsell");

            b.OpenElement(32, "div");
            b.AddAttribute(33, "class", "up-main");
            b.OpenElement(34, "div");
            b.AddAttribute(35, "style", "font-weight:700;font-size:14.5px");
            b.AddContent(36, Loc["Auf"] + " CyteZo Pro " + Loc["upgraden"]);
            b.CloseElement();
            b.OpenElement(37, "div");
            b.AddAttribute(38, "style", "color:var(--muted);font-size:13px;margin-top:3px");
            b.AddContent(39, Loc["Schalte die kontinuierliche Überwachung und das Portal-Dashboard für all deine Geräte frei."]);
            b.CloseElement();

            b.OpenElement(40, "ul");
            b.AddAttribute(41, "class", "feat");
            var features = new[]
            {
                Loc["Automatische Metrik-Synchronisierung"],
                Loc["Volume-Überwachung im Hintergrund"],
                Loc["Verlauf & Trends im CyteZo-Portal"],
                Loc["Mehrere Geräte zentral verwalten"]
            };
            // The feature list reuses sequences 42 to 49 on each pass; AddIcon at 45 takes up to
            // 48.
            foreach (var feature in features)
            {
                b.OpenElement(42, "li");
                b.OpenElement(43, "span");
                b.AddAttribute(44, "class", "fk");
                AddIcon(b, 45, "check", 15, 2.6);
                b.CloseElement();
                b.AddContent(49, feature);
                b.CloseElement();
            }
            b.CloseElement();

            b.OpenElement(50, "div");
            b.AddAttribute(51, "class", "up-key");
            b.OpenElement(52, "input");
            b.AddAttribute(53, "class", "input");
            b.AddAttribute(54, "placeholder", Loc["Lizenzschlüssel  z. B. FSP-XXXX-XXXX-XXXX"]);
            // Two-way binding written by hand: the value is formatted from _key and the binder
            // below writes it back on change.
            b.AddAttribute(55, "value", BindConverter.FormatValue(_key));
            b.AddAttribute(56, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _key = value, _key));
            // Tells the renderer that the "value" attribute is updated by the browser, so a
            // re-render does not overwrite what the user has typed.
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.OpenElement(57, "button");
            b.AddAttribute(58, "class", "btn btn-primary");
            b.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Activate));
            b.AddAttribute(60, "disabled", _busy);
            b.AddContent(61, Loc["Aktivieren"]);
            b.CloseElement();
            b.CloseElement();

            // The result line is drawn only in this unlicensed branch.
            if (_licMsg != null)
                AddStatusMessage(b, 62, "lic-msg", _licOk, _licMsg);
            b.CloseElement();

            b.OpenElement(63, "div");
            b.AddAttribute(64, "class", "pro-aside");
            b.OpenElement(65, "div");
            b.AddMarkupContent(66, "<div class=\"pa-tag\">CyteZo Pro</div>");
            b.OpenElement(67, "div");
            b.AddAttribute(68, "class", "pa-price");
            b.AddContent(69, "CHF 29");
            b.OpenElement(70, "small");
            b.AddContent(71, Loc["/Jahr"]);
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            b.OpenElement(72, "button");
            b.AddAttribute(73, "class", "btn");
            b.AddAttribute(74, "style", "background:#fff;color:var(--accent-2);border:none;justify-content:center");
            b.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenStore));
            b.AddContent(76, "Pro " + Loc["kaufen"] + " ");
            AddIcon(b, 77, "arrow-right", 15);
            b.CloseElement();
            b.CloseElement();

            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Sync card: auto-sync toggle, interval select, last sync time and a send-now button; when
    /// unlicensed it gets the locked class and an overlay.
    /// </summary>
    private void RenderSyncCard(RenderTreeBuilder b, int seq)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "card " + (_licensed ? "" : "pro-locked"));
        AddCardHeader(b, 2, "sync", Loc["Synchronisierung"], Loc["Volume-Metriken an das CyteZo-Portal senden."]);
        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "card-b");

        AddRowLine(b, 5, Loc["Automatische Metrik-Synchronisierung"], Loc["Sendet regelmässig Auslastungsdaten der überwachten Volumes."], control =>
        {
            control.OpenElement(0, "button");
            control.AddAttribute(1, "class", "toggle " + (_autoSync ? "on" : ""));
            control.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAutoSync));
            control.AddMarkupContent(3, "<i></i>");
            control.CloseElement();
        });

        AddRowLine(b, 6, Loc["Intervall"], Loc["Wie oft auf Änderungen geprüft wird – nur Änderungen werden gespeichert."], control =>
        {
            control.OpenElement(0, "select");
            control.AddAttribute(1, "class", "input");
            // The interval can only be changed while auto-sync is on; otherwise it is disabled and
            // dimmed.
            control.AddAttribute(2, "disabled", !_autoSync);
            control.AddAttribute(3, "style", "width:auto;" + (_autoSync ? "" : "opacity:.5"));
            control.AddAttribute(4, "value", BindConverter.FormatValue(_interval));
            // The binder parses the selected option text back to an int, and only preset values
            // are offered as options.
            control.AddAttribute(5, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => _interval = value, _interval));
            control.SetUpdatesAttributeName("value");
            foreach (var minutes in IntervalPresets)
            {
                control.OpenElement(6, "option");
                control.AddAttribute(7, "value", minutes);
                control.AddContent(8, IntervalLabel(minutes));
                control.CloseElement();
            }
            control.CloseElement();
        });

        // Passes null as subtitle, so AddRowLine draws the title row without a second line.
        AddRowLine(b, 7, Loc["Letzte Synchronisierung"], null, control =>
        {
            control.OpenElement(0, "span");
            control.AddAttribute(1, "class", "rl-val");
            // Shown in local time with the current culture's short date-and-time pattern; no sync
            // yet shows a dash.
            control.AddContent(2, _lastSync.HasValue ? _lastSync.Value.ToLocalTime().ToString("g") : "—");
            control.CloseElement();
        });

        AddRowLine(b, 8, Loc["Jetzt synchronisieren"], Loc["Sendet sofort einen Messpunkt ans Portal."], control =>
        {
            control.OpenElement(0, "button");
            control.AddAttribute(1, "class", "btn");
            control.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SyncNow));
            control.AddAttribute(3, "disabled", _syncBusy);
            AddIcon(control, 4, "sync", 15);
            control.AddContent(8, " " + (_syncBusy ? Loc["Wird gesendet…"] : Loc["Senden"]));
            control.CloseElement();
        });

        if (_syncMsg != null)
            AddStatusMessage(b, 9, "rl-sub", _syncOk, _syncMsg);

        b.CloseElement();
        // Added inside the card after its body so the overlay covers the card.
        if (!_licensed) AddProOverlay(b, 10);
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Background-service card: a status pill, install or reinstall and remove buttons, the
    /// stale-folder warning and the last result.
    /// </summary>
    private void RenderServiceCard(RenderTreeBuilder b, int seq)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "card " + (_licensed ? "" : "pro-locked"));
        AddCardHeader(b, 2, "harddrive", Loc["Hintergrund-Dienst"], Loc["Meldet den Speicherplatz auch bei geschlossener App und abgemeldetem Benutzer."], aside =>
        {
            aside.OpenElement(0, "div");
            aside.AddAttribute(1, "style", "margin-left:auto");
            // Running and Stopped have their own pills; every other status shows the not-installed
            // pill.
            if (_svcStatus == CyteZo.App.Services.BackgroundServiceController.ServiceStatus.Running)
                AddPill(aside, 2, "pill ok", "check", 14, 2.6, " " + Loc["Läuft"]);
            else if (_svcStatus == CyteZo.App.Services.BackgroundServiceController.ServiceStatus.Stopped)
                AddPill(aside, 3, "pill warn", "lock", 13, null, " " + Loc["Gestoppt"]);
            else
                AddPill(aside, 4, "pill warn", "lock", 13, null, " " + Loc["Nicht installiert"]);
            aside.CloseElement();
        });

        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "card-b");
        AddRowLine(b, 5, Loc["Als Dienst installieren"], Loc["Erfordert einmalig Administratorrechte (UAC)."], control =>
        {
            control.OpenElement(0, "div");
            control.AddAttribute(1, "style", "display:flex;gap:8px");
            control.OpenElement(2, "button");
            control.AddAttribute(3, "class", "btn btn-primary");
            control.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, InstallService));
            // Installing needs a licence as well as an idle card; removing does not.
            control.AddAttribute(5, "disabled", _svcBusy || !_licensed);
            // Label shows a wait text while busy, "install" when nothing is installed and
            // "reinstall" otherwise.
            control.AddContent(6, _svcBusy
                ? Loc["Bitte warten…"]
                : _svcStatus == CyteZo.App.Services.BackgroundServiceController.ServiceStatus.NotInstalled
                    ? Loc["Installieren"]
                    : Loc["Neu installieren"]);
            control.CloseElement();
            // The remove button appears only once some service is installed.
            if (_svcStatus != CyteZo.App.Services.BackgroundServiceController.ServiceStatus.NotInstalled)
            {
                control.OpenElement(7, "button");
                control.AddAttribute(8, "class", "btn btn-ghost");
                control.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UninstallService));
                control.AddAttribute(10, "disabled", _svcBusy);
                control.AddContent(11, Loc["Entfernen"]);
                control.CloseElement();
            }
            control.CloseElement();
        });

        // Set by OnAfterRenderAsync when the installed service still uses the legacy folder;
        // cleared by a successful install or uninstall.
        if (_svcStale)
        {
            b.OpenElement(6, "div");
            b.AddAttribute(7, "class", "rl-sub");
            b.AddAttribute(8, "style", "color:var(--warning)");
            b.AddContent(9, Loc["Der Dienst verwendet noch den alten Konfigurationsordner – bitte einmal neu installieren."]);
            b.CloseElement();
        }
        if (_svcMsg != null)
            AddStatusMessage(b, 10, "rl-sub", _svcOk, _svcMsg);

        b.CloseElement();
        if (!_licensed) AddProOverlay(b, 11);
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Lists every detected volume as a clickable row whose check mark reflects membership in
    /// _monitored.
    /// </summary>
    private void RenderVolumesCard(RenderTreeBuilder b, int seq)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "card " + (_licensed ? "" : "pro-locked"));
        AddCardHeader(b, 2, "harddrive", Loc["Überwachte Volumes"], Loc["Ohne Auswahl werden alle erkannten Volumes überwacht."]);
        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "card-b");
        b.AddAttribute(5, "style", "padding-top:6px");
        // With no detected volumes a single message is shown instead of rows.
        if (_volumes.Count == 0)
        {
            b.OpenElement(6, "div");
            b.AddAttribute(7, "class", "rl-sub");
            b.AddAttribute(8, "style", "padding:8px 0");
            b.AddContent(9, Loc["Keine Volumes erkannt."]);
            b.CloseElement();
        }
        else
        {
            // Rows reuse sequences 10 to 27 on each pass; each row's click captures its own
            // volume.
            foreach (var v in _volumes)
            {
                b.OpenElement(10, "div");
                b.AddAttribute(11, "class", "vol-row");
                b.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleVol(v.Identifier)));
                b.OpenElement(13, "span");
                // Looked up through Norm so the mark matches however the identifier is spelled.
                b.AddAttribute(14, "class", "check " + (_monitored.Contains(Norm(v.Identifier)) ? "on" : ""));
                AddIcon(b, 15, "check", 14, 2.8);
                b.CloseElement();
                b.OpenElement(19, "span");
                b.AddAttribute(20, "class", "vr-name");
                b.AddContent(21, v.Identifier);
                b.CloseElement();
                b.OpenElement(22, "span");
                b.AddAttribute(23, "style", "color:var(--muted);font-size:12.5px");
                // Network volumes show the network label; others show their file system name, or
                // "Volume" when CapOf finds none.
                b.AddContent(24, v.IsNetwork ? Loc["Netzwerk"] : CapOf(v));
                b.CloseElement();
                b.OpenElement(25, "span");
                b.AddAttribute(26, "class", "vr-size");
                // Total size is formatted by SizeText; the row shows capacity only.
                b.AddContent(27, SizeText.Format(v.TotalBytes));
                b.CloseElement();
                b.CloseElement();
            }
        }
        b.CloseElement();
        if (!_licensed) AddProOverlay(b, 28);
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Save button plus the "saved" confirmation, which is visible only while _saved is true.
    /// </summary>
    private void RenderSaveBar(RenderTreeBuilder b, int seq)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "save-bar");
        b.OpenElement(2, "button");
        b.AddAttribute(3, "class", "btn btn-primary");
        b.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        AddIcon(b, 5, "check", 16, 2.4);
        b.AddContent(9, " " + Loc["Speichern"]);
        b.CloseElement();
        b.OpenElement(10, "span");
        // The confirmation stays in the tree and is hidden or shown by the "show" class, so
        // toggling it needs no structural change.
        b.AddAttribute(11, "class", "saved-msg " + (_saved ? "show" : ""));
        AddIcon(b, 12, "check", 15, 2.6);
        b.AddContent(16, " " + Loc["Gespeichert"]);
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Read-only footer with the device ID and the assembly version, both set in OnInitialized.
    /// </summary>
    private void RenderAboutCard(RenderTreeBuilder b, int seq)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "card muted");
        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "card-b");
        b.AddAttribute(4, "style", "display:flex;flex-direction:column;gap:14px");

        b.OpenElement(5, "div");
        b.OpenElement(6, "div");
        b.AddAttribute(7, "class", "rl-title");
        b.AddContent(8, Loc["Geräte-ID"]);
        b.CloseElement();
        b.OpenElement(9, "div");
        b.AddAttribute(10, "class", "rl-sub");
        b.AddAttribute(11, "style", "margin-bottom:6px");
        b.AddContent(12, Loc["Für den Support — eindeutige Kennung dieses Geräts."]);
        b.CloseElement();
        b.OpenElement(13, "code");
        b.AddAttribute(14, "class", "rl-val");
        // user-select:all lets one click select the whole ID for copying, and break-all wraps long
        // IDs.
        b.AddAttribute(15, "style", "user-select:all;display:block;background:var(--surface-3);padding:8px 10px;border-radius:7px;word-break:break-all");
        b.AddContent(16, _deviceId);
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(17, "div");
        b.AddAttribute(18, "class", "row-line");
        b.AddAttribute(19, "style", "padding:2px 0");
        b.OpenElement(20, "div");
        b.AddAttribute(21, "class", "rl-main");
        b.OpenElement(22, "div");
        b.AddAttribute(23, "class", "rl-title");
        b.AddContent(24, Loc["Version"]);
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(25, "span");
        b.AddAttribute(26, "class", "rl-val");
        b.AddContent(27, "CyteZo " + _version);
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Uses up to four sequence numbers, seq to seq+3, which is why callers leave a gap of four
    /// after each icon; stroke is passed only when given.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder b, int seq, string name, double size, double? stroke = null)
    {
        b.OpenComponent<Icon>(seq);
        // Parameters are set by name on the Icon component, so these strings must match its
        // parameter names.
        b.AddComponentParameter(seq + 1, "Name", name);
        b.AddComponentParameter(seq + 2, "Size", size);
        if (stroke.HasValue) b.AddComponentParameter(seq + 3, "Stroke", stroke.Value);
        b.CloseComponent();
    }

    /// <summary>
    /// Card header with icon, title and subtitle; the optional aside fragment is appended last,
    /// where the licence and service cards place their status pills.
    /// </summary>
    private static void AddCardHeader(RenderTreeBuilder b, int seq, string icon, string title, string subtitle, RenderFragment? aside = null)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "card-h");
        b.OpenElement(2, "span");
        b.AddAttribute(3, "class", "ci");
        AddIcon(b, 4, icon, 17);
        b.CloseElement();
        b.OpenElement(8, "div");
        b.OpenElement(9, "h2");
        b.AddContent(10, title);
        b.CloseElement();
        b.OpenElement(11, "p");
        b.AddContent(12, subtitle);
        b.CloseElement();
        b.CloseElement();
        // With no aside, sequence 13 is simply left out of the tree.
        if (aside != null) b.AddContent(13, aside);
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Standard settings row: a title with an optional subtitle on the left and the caller's
    /// control fragment on the right.
    /// </summary>
    private static void AddRowLine(RenderTreeBuilder b, int seq, string title, string? subtitle, RenderFragment control)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "row-line");
        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "rl-main");
        b.OpenElement(4, "div");
        b.AddAttribute(5, "class", "rl-title");
        b.AddContent(6, title);
        b.CloseElement();
        // Only rendered when a subtitle is given; the last-sync row passes null.
        if (subtitle != null)
        {
            b.OpenElement(7, "div");
            b.AddAttribute(8, "class", "rl-sub");
            b.AddContent(9, subtitle);
            b.CloseElement();
        }
        b.CloseElement();
        // The control fragment is rendered after the text block, inside the same row element.
        b.AddContent(10, control);
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Status pill: an icon then text inside a span with the given class; sequences 2 to 5 are
    /// reserved for the icon.
    /// </summary>
    private static void AddPill(RenderTreeBuilder b, int seq, string cssClass, string icon, double size, double? stroke, string text)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "span");
        b.AddAttribute(1, "class", cssClass);
        AddIcon(b, 2, icon, size, stroke);
        b.AddContent(6, text);
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Result line coloured by outcome: success colour when ok is true, danger colour otherwise.
    /// </summary>
    private static void AddStatusMessage(RenderTreeBuilder b, int seq, string cssClass, bool ok, string message)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", cssClass);
        b.AddAttribute(2, "style", "color:" + (ok ? "var(--success)" : "var(--danger)"));
        b.AddContent(3, message);
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Lock badge laid over a Pro-only card; it is not static because it reads Loc for its text.
    /// </summary>
    private void AddProOverlay(RenderTreeBuilder b, int seq)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "pro-overlay");
        b.OpenElement(2, "span");
        b.AddAttribute(3, "class", "po-badge");
        AddIcon(b, 4, "lock", 13);
        b.AddContent(8, " " + Loc["Nur in"] + " CyteZo Pro");
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }
}
