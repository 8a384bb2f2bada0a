using System.Globalization;
using CyteZo.Core.Models;

namespace CyteZo.App;

/// <summary>
/// Rings of the sunburst: each ring one level below the root, each slice's angle its share of the
/// parent's size (bytes of items left out of the tree stay a gap). The centre disc keeps 22 % of the radius.
/// </summary>
public static class SunburstLayout
{
    public sealed record Slice(FSItem Node, string Path);

    private const double MinSweep = 0.004;   // radians; thinner slices are not drawn

    public static List<Slice> Build(FSItem root, double cx, double cy, double radius, int maxDepth)
    {
        var slices = new List<Slice>();
        if (root.SizeBytes <= 0 || radius <= 0 || maxDepth < 1)
        {
            return slices;
        }

        double inner = radius * 0.22;
        double ring = (radius - inner) / maxDepth;
        Add(root, -Math.PI / 2, 2 * Math.PI, 1);
        return slices;

        void Add(FSItem parent, double start, double sweep, int depth)
        {
            if (depth > maxDepth || parent.SizeBytes <= 0)
            {
                return;
            }

            double a = start;
            foreach (FSItem child in parent.Children)
            {
                double s = sweep * child.SizeBytes / parent.SizeBytes;
                if (s >= MinSweep)
                {
                    double r0 = inner + (depth - 1) * ring;
                    slices.Add(new Slice(child, Arc(cx, cy, r0 + 0.5, r0 + ring - 0.5, a, s)));
                    Add(child, a, s, depth + 1);
                }
                a += s;
            }
        }
    }

    /// <summary>SVG path of the ring sector between radii r0..r1 from angle a over sweep s.</summary>
    private static string Arc(double cx, double cy, double r0, double r1, double a, double s)
    {
        s = Math.Min(s, 2 * Math.PI - 0.0001);   // a full ring would close on itself
        double b = a + s;
        int large = s > Math.PI ? 1 : 0;
        var ci = CultureInfo.InvariantCulture;
        string P(double r, double ang) =>
            (cx + r * Math.Cos(ang)).ToString("0.##", ci) + "," + (cy + r * Math.Sin(ang)).ToString("0.##", ci);
        string R(double r) => r.ToString("0.##", ci);
        return $"M{P(r1, a)} A{R(r1)},{R(r1)} 0 {large} 1 {P(r1, b)} L{P(r0, b)} A{R(r0)},{R(r0)} 0 {large} 0 {P(r0, a)} Z";
    }
}
