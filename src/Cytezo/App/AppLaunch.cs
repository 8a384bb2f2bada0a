using System.Globalization;

namespace CyteZo.App;

/// <summary>
/// What the command line asks the first scan view to do: a folder to scan at once and the
/// minimum size. ScanView reads both once and clears them.
/// </summary>
public static class AppLaunch
{
    public static string? InitialScanPath { get; set; }
    public static int? InitialMinMb { get; set; }

    /// <summary>
    /// Reads a bare folder path, <c>--scan-path PATH</c> and <c>--min MB</c>, as the Explorer
    /// hand-off and ElevationService.RestartAsAdmin write them. <c>--elevated-restart</c> only marks
    /// the restart; other options are left to whoever reads them.
    /// </summary>
    public static void Apply(string[] args)
    {
        for (int i = 0; i < args.Length; i++)
        {
            string a = args[i];
            if (a == "--scan-path" && i + 1 < args.Length)
            {
                InitialScanPath = args[++i];
            }
            else if (a == "--min" && i + 1 < args.Length)
            {
                if (int.TryParse(args[++i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int mb) && mb >= 0)
                {
                    InitialMinMb = mb;
                }
            }
            else if (!a.StartsWith('-') && InitialScanPath == null)
            {
                InitialScanPath = a;
            }
        }
    }
}
