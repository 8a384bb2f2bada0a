using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyteZo.Core.Models.Api;
using CyteZo.Core.Platform;
using CyteZo.Core.Utils;

namespace CyteZo.Core.Services;

/// <summary>
/// Reports the monitored volumes (all, when none are chosen) to the portal for the registered
/// instance: at once (<see cref="ReportSnapshotAsync"/>) or on the periodic schedule
/// (<see cref="RunAsync"/>), which reports only changes past the thresholds or after the maximum gap.
/// </summary>
public sealed class MetricSyncService
{
    private readonly ConfigurationManager _config;
    private readonly CyteZoApiClient _api;
    private readonly IVolumeProvider _volumes;

    public MetricSyncService(ConfigurationManager config, CyteZoApiClient api, IVolumeProvider volumes)
    {
        _config = config;
        _api = api;
        _volumes = volumes;
    }

    public enum SyncOutcome
    {
        Sent,
        NotLicensed,
        NoData,
        Invalidated,
        Failed,
    }

    public sealed record SyncResult(bool Success, SyncOutcome Outcome, string? Message = null);

    /// <summary>
    /// Sends one measurement now. Without a registered instance nothing is sent; when the portal
    /// says the licence is no longer valid the instance is cleared.
    /// </summary>
    public async Task<SyncResult> ReportSnapshotAsync(CancellationToken ct = default)
    {
        if (!_config.Config.IsInstanceRegistered)
        {
            return new SyncResult(false, SyncOutcome.NotLicensed);
        }

        List<VolumeInfo> volumes = MonitoredVolumes();
        if (volumes.Count == 0)
        {
            return new SyncResult(false, SyncOutcome.NoData);
        }

        ApiResponse<System.Text.Json.JsonElement> response = await _api.ReportMetricsAsync(volumes, ct);
        if (response.Success)
        {
            _config.UpdateConfig(c =>
            {
                c.LastSyncTime = DateTime.UtcNow;
                c.LastReported = volumes
                    .Select(v => new ReportedVolume { Identifier = v.Identifier, TotalBytes = v.TotalBytes, FreeBytes = v.FreeBytes })
                    .ToList();
            });
            return new SyncResult(true, SyncOutcome.Sent, response.Message);
        }

        if (response.StatusCode is 401 or 403)
        {
            _config.ClearInstance();
            return new SyncResult(false, SyncOutcome.Invalidated, response.Message);
        }

        return new SyncResult(false, SyncOutcome.Failed, response.Message);
    }

    /// <summary>
    /// The periodic schedule: every <see cref="ApiConfig.SyncIntervalMinutes"/> a tick reads the
    /// current file and reports when auto-sync is on, an instance is registered and
    /// <see cref="IsReportDue"/> says so.
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        while (true)
        {
            try
            {
                _config.Reload();   // the window or the service may have changed the file since
                ApiConfig config = _config.Config;
                if (config.AutoSyncEnabled && config.IsInstanceRegistered
                    && IsReportDue(config, MonitoredVolumes(), DateTime.UtcNow, _volumes.IdentifierComparer))
                {
                    await ReportSnapshotAsync(ct);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                DebugLogger.LogError("Periodic metric sync failed", ex);
            }

            try
            {
                await Task.Delay(TimeSpan.FromMinutes(Math.Max(1, _config.Config.SyncIntervalMinutes)), ct);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>
    /// True when a periodic tick should report: nothing reported yet, the maximum gap has passed,
    /// the set of volumes changed, or a volume's free space moved by at least
    /// <see cref="ApiConfig.ChangeFreeBytesThreshold"/> bytes or its usage by at least
    /// <see cref="ApiConfig.ChangePercentThreshold"/> percentage points.
    /// </summary>
    public static bool IsReportDue(ApiConfig config, IReadOnlyCollection<VolumeInfo> current, DateTime utcNow, StringComparer comparer)
    {
        if (current.Count == 0)
        {
            return false;
        }

        if (config.LastSyncTime is not DateTime last || config.LastReported == null || config.LastReported.Count == 0
            || utcNow - last.ToUniversalTime() >= TimeSpan.FromHours(config.MaxReportGapHours))
        {
            return true;
        }

        var previous = new Dictionary<string, ReportedVolume>(comparer);
        foreach (ReportedVolume volume in config.LastReported)
        {
            previous[volume.Identifier] = volume;
        }

        if (previous.Count != current.Count)
        {
            return true;
        }

        foreach (VolumeInfo volume in current)
        {
            if (!previous.TryGetValue(volume.Identifier, out ReportedVolume? before)
                || Math.Abs(volume.FreeBytes - before.FreeBytes) >= config.ChangeFreeBytesThreshold
                || Math.Abs(UsedPercent(volume.TotalBytes, volume.FreeBytes) - UsedPercent(before.TotalBytes, before.FreeBytes)) >= config.ChangePercentThreshold)
            {
                return true;
            }
        }

        return false;
    }

    private static decimal UsedPercent(long total, long free) => total <= 0 ? 0m : (total - free) * 100m / total;

    private List<VolumeInfo> MonitoredVolumes()
    {
        IReadOnlyList<VolumeInfo> all = _volumes.GetVolumes();
        List<string> chosen = _config.Config.MonitoredVolumes ?? new List<string>();
        if (chosen.Count == 0)
        {
            return all.ToList();
        }

        var wanted = new HashSet<string>(chosen.Select(_volumes.Normalize), _volumes.IdentifierComparer);
        return all.Where(v => wanted.Contains(_volumes.Normalize(v.Identifier))).ToList();
    }
}
