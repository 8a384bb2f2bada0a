using System.Globalization;

namespace CyteZo.App;

/// <summary>Sizes and counts as the screens show them (binary units, like the MB of the minimum size).</summary>
public static class SizeText
{
    private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB", "PB" };

    public static string Format(long bytes)
    {
        if (bytes < 1024)
        {
            return bytes.ToString(CultureInfo.CurrentCulture) + " B";
        }

        double v = bytes;
        int u = 0;
        while (v >= 1024 && u < Units.Length - 1)
        {
            v /= 1024;
            u++;
        }
        return v.ToString(v < 100 ? "0.0" : "0", CultureInfo.CurrentCulture) + " " + Units[u];
    }

    public static string Int(long n) => n.ToString("N0", CultureInfo.CurrentCulture);
}
