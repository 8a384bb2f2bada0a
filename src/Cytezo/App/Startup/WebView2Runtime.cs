/*
 * Makes sure the WebView2 runtime is present before the Windows UI starts, and offers to install
 * it if not. EnsureInstalled first calls IsInstalled, which asks the WebView2 loader for an
 * installed browser version and falls back to registry keys only when the loader itself can't be
 * loaded. When the runtime is missing, it asks through NativeDialog.AskYesNo in the given locale;
 * Yes downloads the bootstrapper to the temp folder, runs it, and probes again. Any path that
 * doesn't end with a detected runtime shows an error, opens the info page and returns false so the
 * caller exits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace CyteZo.App.Startup;

/// <summary>
/// CyteZo's UI is a WebView2 window. WebView2 Runtime ships with Win10 21H2+ and Win11, but NOT with
/// Windows Server and not on stripped-down or VM images. Startup probes for it and offers, with a native
/// Yes/No dialog, to download and install it (Microsoft's official bootstrapper, ~2 MB).
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WebView2Runtime
{
    /// <summary>
    /// The bootstrapper download source and the page shown to users when the installation doesn't
    /// happen.
    /// </summary>
    private const string BootstrapperUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703"; // evergreen bootstrapper, always latest
    private const string InfoUrl = "https://developer.microsoft.com/microsoft-edge/webview2/";

    // {F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}
    private const string ClientKey = @"Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

    /// <summary>
    /// Entry point of the WebView2 loader DLL. It returns an HRESULT and a COM-allocated version
    /// string, which IsInstalled frees with FreeCoTaskMem.
    /// </summary>
    [DllImport("WebView2Loader.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int GetAvailableCoreWebView2BrowserVersionString(string? browserExecutableFolder, out IntPtr versionInfo);

    /// <summary>True if the app can continue (runtime present / installed). False = must exit.</summary>
    public static bool EnsureInstalled(string locale)
    {
        if (IsInstalled())
        {
            return true;
        }

        // The locale selects the text set; any locale other than en, fr or it gets the German
        // texts.
        var (ask, fail, missing) = Texts(locale);
        if (NativeDialog.AskYesNo("CyteZo", ask))
        {
            // Probing again after the installer exits catches an installer that reports success
            // but leaves no usable runtime.
            if (TryInstall() && IsInstalled())
            {
                return true;
            }

            NativeDialog.ShowError("CyteZo", fail + "\n" + InfoUrl);
        }
        else
        {
            NativeDialog.ShowError("CyteZo", missing + "\n" + InfoUrl);
        }

        // Reached both when the user declines and when the install fails, so the user always ends
        // up on the manual download page.
        OpenUrl(InfoUrl);
        return false;
    }

    public static bool IsInstalled()
    {
        try
        {
            // the authoritative check; falls back to the registry if the loader is unavailable.
            int hr = GetAvailableCoreWebView2BrowserVersionString(null, out var ver);
            // hr 0 is S_OK. Any failing HRESULT returns false without the registry fallback,
            // because the loader did answer.
            if (hr == 0 && ver != IntPtr.Zero)
            {
                string? v = Marshal.PtrToStringUni(ver);
                Marshal.FreeCoTaskMem(ver);
                // An empty or whitespace-only version string counts as not installed.
                return !string.IsNullOrWhiteSpace(v);
            }

            return false;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            // Only a failure to load or bind the loader DLL falls back to the registry.
            return RegistrySaysInstalled();
        }
        catch
        {
            return true; // fail open on unknown environments: never block startup on a probe glitch
        }
    }

    private static bool RegistrySaysInstalled()
    {
        // Checks the 32-bit view of the machine key, then the native machine key, then the
        // per-user key; the first one with a usable version wins.
        foreach (var (root, subKey) in new[]
        {
            (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\" + ClientKey),
            (Registry.LocalMachine, @"SOFTWARE\" + ClientKey),
            (Registry.CurrentUser, @"Software\" + ClientKey),
        })
        {
            try
            {
                using var k = root.OpenSubKey(subKey);
                if (k?.GetValue("pv") is string pv && !string.IsNullOrEmpty(pv) && pv != "0.0.0.0")
                {
                    return true;
                }
            }
            catch { }
        }

        return false;
    }

    private static bool TryInstall()
    {
        try
        {
            // Uses a fixed file name in the temp folder, so each attempt overwrites the previous
            // download.
            string tmp = Path.Combine(Path.GetTempPath(), "MicrosoftEdgeWebview2Setup.exe");
            using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(120) })
            {
                var bytes = http.GetByteArrayAsync(BootstrapperUrl).GetAwaiter().GetResult();
                // A response shorter than 100,000 bytes is rejected before anything is written to
                // disk.
                if (bytes.Length < 100_000)
                {
                    return false;
                }

                File.WriteAllBytes(tmp, bytes);
            }

            // /install = silent install by the bootstrapper.
            using var p = Process.Start(new ProcessStartInfo(tmp, "/install") { UseShellExecute = true });
            if (p == null)
            {
                return false;
            }

            // Waits up to ten minutes (600000 ms). On timeout the installer is left running and
            // the attempt counts as failed.
            if (!p.WaitForExit((int)TimeSpan.FromMinutes(10).TotalMilliseconds))
            {
                return false;
            }

            try { File.Delete(tmp); } catch { }
            // Exit code 0 counts as success here; EnsureInstalled still probes again afterwards.
            return p.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    private static void OpenUrl(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }

    /// <summary>
    /// Returns the question, install-failed and declined texts. EnsureInstalled appends the info
    /// page address to the last two before showing them.
    /// </summary>
    private static (string Ask, string Failed, string Missing) Texts(string locale) => locale switch
    {
        "en" => (
            "CyteZo needs the Microsoft Edge WebView2 Runtime, which is missing on this computer (normal on Windows Server).\n\nDownload and install it now? (about 2 MB, Microsoft installer)",
            "The WebView2 Runtime could not be installed. Please install it manually and start CyteZo again:",
            "CyteZo cannot start without the WebView2 Runtime. Install it from:"),
        "fr" => (
            "CyteZo a besoin de Microsoft Edge WebView2 Runtime, qui manque sur cet ordinateur (normal sous Windows Server).\n\nLe télécharger et l'installer maintenant ? (env. 2 Mo, installateur Microsoft)",
            "WebView2 Runtime n'a pas pu être installé. Merci de l'installer manuellement, puis de relancer CyteZo :",
            "CyteZo ne peut pas démarrer sans WebView2 Runtime. À installer depuis :"),
        "it" => (
            "CyteZo richiede Microsoft Edge WebView2 Runtime, che manca su questo computer (normale su Windows Server).\n\nScaricarlo e installarlo adesso? (circa 2 MB, programma d'installazione Microsoft)",
            "Non è stato possibile installare WebView2 Runtime. Installalo manualmente e riavvia CyteZo:",
            "CyteZo non può avviarsi senza WebView2 Runtime. Installalo da:"),
        _ => (
            "CyteZo benötigt die Microsoft Edge WebView2 Runtime, die auf diesem Computer fehlt (auf Windows Server normal).\n\nJetzt herunterladen und installieren? (ca. 2 MB, Microsoft-Installer)",
            "Die WebView2 Runtime konnte nicht installiert werden. Bitte manuell installieren und CyteZo erneut starten:",
            "CyteZo kann ohne die WebView2 Runtime nicht starten. Installation unter:"),
    };
}
