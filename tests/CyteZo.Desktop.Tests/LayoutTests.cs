/*
 * Lays out a fixed tree (root 100, a 60 holding a1 60, b 25, c 15) with both chart layouts. In a
 * 200 × 100 treemap, each child's area is its size × 200: a 12000, b 5000, c 3000. The sunburst
 * lists slices depth-first and is empty for a node with no children.
 */
using CyteZo.App;
using CyteZo.Core.Models;

namespace CyteZo.Desktop.Tests;

public class LayoutTests
{
    private static FSItem Tree()
    {
        var root = new FSItem { Name = "r", FullPath = "/r", IsDirectory = true, SizeBytes = 100 };
        var a = new FSItem { Name = "a", FullPath = "/r/a", IsDirectory = true, SizeBytes = 60 };
        a.Children.Add(new FSItem { Name = "a1", FullPath = "/r/a/a1", SizeBytes = 60 });
        root.Children.Add(a);
        root.Children.Add(new FSItem { Name = "b", FullPath = "/r/b", SizeBytes = 25 });
        root.Children.Add(new FSItem { Name = "c", FullPath = "/r/c", SizeBytes = 15 });
        return root;
    }

    [Fact]
    public void Treemap_layout_fills_the_area_in_proportion_to_size()
    {
        var cells = Treemap.Layout(Tree().Children, 0, 0, 200, 100);
        Assert.Equal(["a", "b", "c"], cells.Select(c => c.Node.Name));
        foreach (var c in cells)
        {
            Assert.Equal(c.Node.SizeBytes * 200.0, c.W * c.H, 3);
            Assert.True(c.X >= 0 && c.Y >= 0 && c.X + c.W <= 200.001 && c.Y + c.H <= 100.001);
            // Every cell must stay within a 3:1 aspect ratio.
            Assert.True(Math.Max(c.W / c.H, c.H / c.W) < 3);   // squarified
        }
    }

    [Fact]
    public void Sunburst_layout_gives_each_ring_its_share_of_the_parent()
    {
        var slices = SunburstLayout.Build(Tree(), 100, 100, 100, 2);
        Assert.Equal(["a", "a1", "b", "c"], slices.Select(s => s.Node.Name));
        // a is more than half the circle (large-arc flag set), b and c less than half; a1 fills all of a on ring 2.
        Assert.Contains(" 0 1 1 ", slices[0].Path);
        Assert.Contains(" 0 0 1 ", slices[2].Path);
        Assert.Contains(" 0 1 1 ", slices[1].Path);
        Assert.Empty(SunburstLayout.Build(new FSItem { Name = "e", FullPath = "/e" }, 0, 0, 10, 2));
    }
}
