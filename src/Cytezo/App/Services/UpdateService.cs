/*
 * Wraps a Velopack UpdateManager for a two-step check-then-apply flow. The constructor takes the
 * feed from CYTEZO_UPDATE_FEED or the default, then builds the manager, leaving it null if that
 * fails. CheckAsync stores any update it finds in _pending and its outcome in LastResult.
 * ApplyAsync needs that pending update, so it does nothing until a check has found one. Without a
 * Velopack install, every entry point reports not installed or does nothing.
 */
using System.Reflection;
using Velopack;
using Velopack.Sources;

namespace CyteZo.App.Services;

/// <summary>
/// Velopack-based updater. The feed is a SimpleWebSource (static HTTP).
/// </summary>
public sealed class UpdateService
{
    // Point the updater at another feed by setting CYTEZO_UPDATE_FEED (a folder or an HTTP base URL).
    // Unset → the default feed.
    private const string DefaultFeedUrl = "https://updates.example";

    private readonly UpdateManager? _mgr;
    /// <summary>
    /// Set by CheckAsync; null means no update is known yet.
    /// </summary>
    private UpdateInfo? _pending;

    public string FeedUrl { get; }
    public UpdateCheckResult LastResult { get; private set; }

    public UpdateService()
    {
        string? feedOverride = Environment.GetEnvironmentVariable("CYTEZO_UPDATE_FEED");
        // Whitespace-only values count as unset; any other value is trimmed before use.
        FeedUrl = string.IsNullOrWhiteSpace(feedOverride) ? DefaultFeedUrl : feedOverride.Trim();

        try
        {
            _mgr = new UpdateManager(new SimpleWebSource(FeedUrl));
        }
        catch
        {
            _mgr = null; // unparseable feed URL or missing runtime — treat as not installed
        }
    }

    /// <summary>False when the app is not a Velopack install — menu shows a friendly info instead.</summary>
    public bool IsSupported => _mgr?.IsInstalled == true;

    /// <summary>
    /// Prefers the Velopack version, then the assembly's three-part version, and shows a dash if
    /// neither is available.
    /// </summary>
    public string CurrentVersion => _mgr?.CurrentVersion?.ToString()
        ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "—";

    /// <summary>Check for updates without touching UI code — callers render <see cref="LastResult"/>.</summary>
    public async Task<UpdateCheckResult> CheckAsync()
    {
        if (_mgr == null || !_mgr.IsInstalled)
        {
            return LastResult = UpdateCheckResult.NotInstalled();
        }

        try
        {
            // A null result means there is no newer release. Either way the earlier pending update
            // is replaced.
            _pending = await _mgr.CheckForUpdatesAsync();
            return LastResult = _pending == null
                ? UpdateCheckResult.UpToDate()
                : UpdateCheckResult.Available(_pending.TargetFullRelease.Version.ToString());
        }
        catch (Exception ex)
        {
            // Errors become a Failed result instead of propagating, so the UI always has a result
            // to show.
            return LastResult = UpdateCheckResult.Failed(ex.Message);
        }
    }

    /// <summary>Download + apply the pending update and restart the app — call when the user clicked 'Update now'.</summary>
    public async Task ApplyAsync()
    {
        if (_mgr == null || _pending == null)
        {
            return;
        }

        // Download errors propagate to the caller, so ApplyUpdatesAndRestart is reached only after
        // a complete download.
        await _mgr.DownloadUpdatesAsync(_pending);
        _mgr.ApplyUpdatesAndRestart(_pending);
    }
}
