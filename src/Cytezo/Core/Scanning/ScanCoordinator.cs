using System.IO;
using Cytezo.Core.Models;

namespace Cytezo.Core.Scanning;

/// <summary>
/// Picks the fastest engine that is eligible for a target and falls back on failure. The fallback NEVER merely
/// continues: it restarts from zero, and reports why it happened.
/// </summary>
/// <remarks>Fallback is for engine incompatibility ONLY.</remarks>
public sealed class ScanCoordinator
{
    private readonly IScanEngine _fast;
    private readonly IScanEngine _fallback;
    private readonly Func<string, bool> _eligible;

    /// <param name="fast">MFT engine. Tried first when eligible.</param>
    /// <param name="fallback">Parallel Win32 engine. Always the last resort.</param>
    public ScanCoordinator(IScanEngine fast, IScanEngine fallback, Func<string, bool>? eligible = null)
    {
        _fast = fast;
        _fallback = fallback;
        _eligible = eligible ?? DefaultFastEligible;
    }

    public IScanEngine Fallback => _fallback;

    public async Task<ScanResult> ScanAsync(string root, IProgress<ScanProgress>? progress, CancellationToken ct)
    {
        string? reason = null;

        if (_eligible(root))
        {
            try
            {
                return await _fast.ScanAsync(root, progress, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw; // cancellation is not an engine failure
            }
            catch (Exception ex)
            {
                // Engine incompatibility only: restart the WHOLE scan on the fallback, and say so.
                ct.ThrowIfCancellationRequested();
                reason = ex.Message;
                progress?.Report(new ScanProgress(_fallback.Name, 0, TimeSpan.Zero, root,
                    $"Fast NTFS không dùng được: {ex.Message} • chuyển sang Win32"));
            }
        }

        var result = await _fallback.ScanAsync(root, progress, ct).ConfigureAwait(false);
        return reason is null ? result : result with { FallbackReason = reason };
    }

    /// <summary>
    /// The MFT engine is only tried on Windows, for a local (non-UNC) path, in an elevated process, on a fixed
    /// NTFS volume. Any failure while checking means not eligible.
    /// </summary>
    public static bool DefaultFastEligible(string root)
    {
        try
        {
            if (!OperatingSystem.IsWindows()) return false;
            if (root.StartsWith(@"\\", StringComparison.Ordinal)) return false; // no UNC
            if (!Environment.IsPrivilegedProcess) return false; // reading the MFT needs elevation
            var di = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root))!);
            return di.DriveType == DriveType.Fixed && di.DriveFormat.Equals("NTFS", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
}
