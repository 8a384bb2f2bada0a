/*
 * Shows blocking native message boxes without the web UI. ShowError picks the platform path:
 * MessageBoxW on Windows, an AppleScript dialog through osascript on macOS, and a chain of Linux
 * dialog tools tried in order until one exits with code 0. AskYesNo works only on Windows and
 * returns false elsewhere or on any failure. All external tools go through RunQuiet, which passes
 * arguments as a list and never throws.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace CyteZo.App.Startup;

/// <summary>
/// Tiny native message box so double-clicking the binary gives feedback instead of a silent console flash.
/// Windows: MessageBoxW (user32). Linux: zenity/kdialog/xmessage if present. macOS: osascript.
/// </summary>
internal static class NativeDialog
{
    /// <summary>
    /// Win32 MessageBox style flags, OR-ed together for each call; IDYES is the value MessageBoxW
    /// returns when Yes is clicked.
    /// </summary>
    private const uint MB_OK = 0x0000_0000;
    private const uint MB_YESNO = 0x0000_0004;
    private const uint MB_ICONERROR = 0x0000_0010;
    private const uint MB_ICONWARNING = 0x0000_0030;
    private const uint MB_SETFOREGROUND = 0x0001_0000;
    private const uint MB_TOPMOST = 0x0004_0000;
    private const int IDYES = 6;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);

    public static void ShowError(string title, string text)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // There is no owner window, so the topmost and set-foreground flags keep the box
                // from opening behind other windows.
                MessageBoxW(IntPtr.Zero, text, title, MB_OK | MB_ICONERROR | MB_SETFOREGROUND | MB_TOPMOST);
            }
            else if (OperatingSystem.IsMacOS())
            {
                // The dialog gives up after 120 seconds so an unattended run doesn't hang.
                // AppleEscape keeps quotes and backslashes in the text from ending the script
                // string early.
                RunQuiet("osascript", "-e",
                    "tell application \"System Events\" to display dialog \"" + AppleEscape(text) +
                    "\" with title \"" + AppleEscape(title) + "\" buttons {\"OK\"} default button \"OK\" with icon stop giving up after 120");
            }
            else
            {
                ShowLinux(title, text);
            }
        }
        catch { }
    }

    /// <summary>Yes/No question (Windows only): false if unavailable.</summary>
    public static bool AskYesNo(string title, string text)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                return MessageBoxW(IntPtr.Zero, text, title, MB_YESNO | MB_ICONWARNING | MB_SETFOREGROUND | MB_TOPMOST) == IDYES;
            }
        }
        catch { }

        return false;
    }

    private static void ShowLinux(string title, string text)
    {
        // Success is an exit code of 0. If a tool is absent, Process.Start throws, RunQuiet
        // returns false and the next tool is tried. xmessage is last, and its result is ignored.
        if (RunQuiet("zenity", "--error", "--no-wrap", "--title=" + title, "--text=" + text))
        {
            return;
        }

        if (RunQuiet("kdialog", "--title", title, "--error", text))
        {
            return;
        }

        RunQuiet("xmessage", "-center", "-title", title, text);
    }

    /// <summary>
    /// Each argument goes into ArgumentList as its own entry, so spaces or quotes in the title or
    /// text are never split or reinterpreted.
    /// </summary>
    private static bool RunQuiet(string file, params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo(file) { UseShellExecute = false, CreateNoWindow = true };
            foreach (var a in args)
            {
                psi.ArgumentList.Add(a);
            }

            using var p = Process.Start(psi);
            if (p == null)
            {
                return false;
            }

            // Waits at most three minutes (180000 ms). A dialog still open after that is killed
            // together with its child processes, and the call counts as failed.
            if (!p.WaitForExit((int)TimeSpan.FromMinutes(3).TotalMilliseconds))
            {
                try { p.Kill(entireProcessTree: true); } catch { }
                return false;
            }

            return p.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    private static string AppleEscape(string s) => s.Replace("\\", "\\\\").Replace("\"", "\\\"");
}
