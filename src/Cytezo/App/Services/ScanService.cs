/*
 * Runs one disk scan at a time on the thread pool and keeps its state in properties the UI reads.
 * ScanAsync clears the previous result, then awaits DiskScanner.Scan, whose progress callback
 * overwrites Progress. The scan ends with a Root, with an Error message, or with neither when
 * cancelled. Cancel signals the token of the current scan.
 */
using CyteZo.Core.Models;
using CyteZo.Core.Services;

namespace CyteZo.App.Services;

/// <summary>
/// Runs DiskScanner.Scan on a worker thread and exposes progress + result for the UI. Progress is a snapshot
/// each Report; the UI polls it.
/// </summary>
public sealed class ScanService
{
    private CancellationTokenSource? _cts;

    public bool IsScanning { get; private set; }
    public ScanProgress Progress { get; private set; }
    public FSItem? Root { get; private set; }
    public string? Error { get; private set; }
    public string? ScannedPath { get; private set; }

    public async Task ScanAsync(string path, long minItemBytes)
    {
        // A second call during a scan returns at once and leaves the running scan untouched.
        if (IsScanning)
        {
            return;
        }

        Error = null;
        Root = null;
        ScannedPath = path;
        Progress = new ScanProgress();
        IsScanning = true;
        _cts = new CancellationTokenSource();
        CancellationToken token = _cts.Token;

        try
        {
            // The token also goes to Task.Run, so a cancel that arrives before the work starts
            // skips the scan entirely.
            Root = await Task.Run(() => new DiskScanner().Scan(path, token, p => Progress = p, minItemBytes), token);
        }
        catch (OperationCanceledException)
        {
            // user cancelled — leave Root null, no error
        }
        catch (Exception ex)
        {
            // Only the message is kept for display, and Root stays null.
            Error = ex.Message;
        }
        finally
        {
            IsScanning = false;
        }
    }

    public void Cancel() => _cts?.Cancel();
}
