/*
 * Deletes one fixed-name shortcut from the current user's Start Menu Programs folder if it exists.
 * Every error is swallowed, so startup never fails because of this step.
 */
using System;
using System.IO;
using System.Runtime.Versioning;

namespace CyteZo.App.Startup;

/// <summary>
/// Best-effort cleanup of the old Start-Menu shortcut <c>CyteZo – Disk Space Analyzer.lnk</c> in the
/// current user's Start Menu programs folder.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class LegacyShortcutCleanup
{
    /// <summary>Deletes the shortcut if present; never throws.</summary>
    public static void Run()
    {
        try
        {
            string root = Environment.GetFolderPath(Environment.SpecialFolder.Programs); // current user's Start Menu\Programs
            // An empty result means the special folder isn't available on this system, so there is
            // nothing to clean.
            if (string.IsNullOrEmpty(root))
            {
                return;
            }

            string lnk = Path.Combine(root, "CyteZo – Disk Space Analyzer.lnk");
            if (!File.Exists(lnk))
            {
                return;
            }

            File.Delete(lnk);
        }
        catch
        {
        }
    }
}
