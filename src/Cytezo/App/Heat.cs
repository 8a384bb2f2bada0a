using System.Globalization;

namespace CyteZo.App;

/// <summary>The size colour scale of tree bars, treemap and sunburst: cool for small, hot for large.</summary>
public static class Heat
{
    /// <summary>Position of <paramref name="size"/> on the scale (0..1) against the largest item.</summary>
    public static double T(long size, long max) =>
        max <= 0 || size <= 0 ? 0 : Math.Clamp(Math.Sqrt((double)size / max), 0, 1);

    /// <summary>CSS colour for position <paramref name="t"/> with opacity <paramref name="alpha"/>.</summary>
    public static string Color(double t, double alpha)
    {
        t = double.IsNaN(t) ? 0 : Math.Clamp(t, 0, 1);
        var ci = CultureInfo.InvariantCulture;
        double hue = 205 * (1 - t);
        return $"hsla({hue.ToString("0.#", ci)},72%,{(52 - 6 * t).ToString("0.#", ci)}%,{Math.Clamp(alpha, 0, 1).ToString("0.##", ci)})";
    }
}
