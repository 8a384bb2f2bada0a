/*
 * Records a fatal error in several places and then tells the user with a native dialog, so a
 * startup failure leaves both a trace and visible feedback. Report appends a UTC-stamped header
 * line and the exception text to the crash log, mirrors the error to DebugLogger and stderr, and
 * finally calls NativeDialog.ShowError. Each write sits in its own catch-all, so one failing sink
 * never stops the others or the dialog. For errors that point to a native dependency,
 * NativeLibraryHint adds a platform-specific requirement line to the message.
 */
using System.Runtime.InteropServices;
using System.Text;
using CyteZo.Core.Utils;

namespace CyteZo.App.Startup;

/// <summary>
/// Persistent fatal-error log + native dialog. Writes are best-effort and never throw so a failure here can't mask the original error.
/// </summary>
internal static class CrashReporter
{
    /// <summary>Crash log in the app's log directory; each report is appended.</summary>
    public static string LogPath => Path.Combine(AppPaths.LogDirectory, "crash.log");

    /// <summary>Appends the error to the crash log, writes it to the debug log and stderr, then shows a native error dialog.</summary>
    public static void Report(string stage, Exception ex)
    {
        // 1) crash log, debug log, stderr
        string path = "";
        // path stays empty if LogPath or any later step throws; the dialog then leaves out the Log
        // line, because it checks path.Length.
        try
        {
            path = LogPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var sb = new StringBuilder();
            // Header format is '==== <UTC time> | <stage> | CyteZo <major.minor.build> | <OS
            // version> | <architecture>'. A missing assembly version leaves that field blank,
            // because appending a null string adds nothing.
            sb.Append("==== ").Append(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss'Z'")).Append(" | ")
              .Append(stage).Append(" | CyteZo ")
              .Append(typeof(CrashReporter).Assembly.GetName().Version?.ToString(3)).Append(" | ")
              .Append(Environment.OSVersion.VersionString).Append(" | ")
              .Append(RuntimeInformation.ProcessArchitecture).AppendLine();
            // A null exception still produces an entry instead of a NullReferenceException. The
            // extra blank line after it separates this entry from the next one in the file.
            sb.AppendLine(ex?.ToString() ?? "(no exception object)");
            sb.AppendLine();
            File.AppendAllText(path, sb.ToString(), Encoding.UTF8);
        }
        catch { }

        try { DebugLogger.LogError("Fatal (" + stage + ")", ex!); } catch { }

        try { Console.Error.WriteLine("CyteZo fatal error (" + stage + "): " + ex); } catch { }

        // 2) short user-facing message, with a hint on missing native dependencies.
        string msg = ex == null ? "Unknown error" : ex.GetType().Name + ": " + ex.Message;
        // Only these three exception types get the dependency hint; any other type shows just its
        // type name and message.
        if (ex is DllNotFoundException or BadImageFormatException or TypeInitializationException)
        {
            msg += "\n\n" + NativeLibraryHint();
        }

        NativeDialog.ShowError(
            "CyteZo",
            "CyteZo konnte nicht gestartet werden / could not start.\n\n" + msg +
            (path.Length > 0 ? "\n\nLog: " + path : ""));
    }

    /// <summary>
    /// Returns an empty string on platforms other than Linux and Windows, so there the message
    /// carries no hint text.
    /// </summary>
    private static string NativeLibraryHint()
    {
        if (OperatingSystem.IsLinux())
        {
            return "Requires glibc 2.38+, libwebkit2gtk-4.1 and libnotify4 (Ubuntu 24.04+, Debian 13+, Fedora 39+).";
        }

        if (OperatingSystem.IsWindows())
        {
            return "Requires the Microsoft Edge WebView2 Runtime (https://developer.microsoft.com/microsoft-edge/webview2/).";
        }

        return "";
    }
}
