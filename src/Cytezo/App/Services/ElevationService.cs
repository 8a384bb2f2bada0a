/*
 * Reports whether the process runs as administrator and can relaunch the app elevated on Windows.
 * RestartAsAdmin builds a command line with the restart flag plus the current scan path and
 * minimum size, starts the same executable with the runas verb, and ends this process as soon as
 * the new one has started. Other platforms and every launch failure return false, so the caller
 * keeps running without elevation.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace CyteZo.App.Services;

public sealed class ElevationService
{
    /// <summary>Restart-as-admin is a Windows-only concept; false elsewhere.</summary>
    public bool IsSupported => OperatingSystem.IsWindows();

    /// <summary>True if the process runs with admin rights on Windows; false on other platforms.</summary>
    public bool IsElevated => OperatingSystem.IsWindows() && IsAdministrator();

    [SupportedOSPlatform("windows")]
    private static bool IsAdministrator()
    {
        try
        {
            using var id = WindowsIdentity.GetCurrent();
            // Any failure while reading the current identity counts as not elevated.
            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Re-launch the current executable with the "runas" verb (UAC prompt) and pass the current scan path
    /// and minimum size along. On success the non-elevated
    /// process shuts down. On UAC cancel / no exe path / non-Windows returns false — then the app stays
    /// open non-elevated (no exception bubbles up into the UI).
    /// </summary>
    public bool RestartAsAdmin(string? scanPath = null, int? minMb = null)
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        // ProcessPath can be null or empty, and then there is no executable to relaunch.
        string? exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe))
        {
            return false;
        }

        // build "--elevated-restart [--scan-path ...] [--min ...]"
        string args = "--elevated-restart";
        if (!string.IsNullOrWhiteSpace(scanPath))
        {
            // Only the path is quoted. The minimum size is an integer written with invariant
            // culture, so minMb 500 adds ' --min 500' with no separators.
            args += " --scan-path " + QuoteArg(scanPath);
        }

        if (minMb.HasValue)
        {
            args += " --min " + minMb.Value.ToString(CultureInfo.InvariantCulture);
        }

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = exe,
                UseShellExecute = true,
                Verb = "runas",
                Arguments = args,
            };
            // With UseShellExecute and the runas verb, the UAC prompt appears during this call,
            // and declining it lands in the Win32Exception handler.
            using var p = Process.Start(psi);
            if (p == null)
            {
                return false;
            }

            // elevated instance is running — close this one immediately
            Environment.Exit(0);
            return true; // unreachable; compile shuts up
        }
        catch (Win32Exception)
        {
            // UAC cancel or launch error → continue without elevation (not exceptional)
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Quote a single argument for Process.Arguments (Windows CreateProcess rules).
    /// Trailing backslashes before the closing quote are doubled.
    /// </summary>
    private static string QuoteArg(string s)
    {
        // Doubles a trailing run of backslashes so the closing quote isn't read as escaped.
        // Example: C:\ becomes "C:\\", which the new process reads back as C:\.
        s = Regex.Replace(s, @"(\\+)$", "$1$1");
        return "\"" + s + "\"";
    }
}
