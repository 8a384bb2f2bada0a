using System.Globalization;
using CyteZo.Core.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace CyteZo.App;

/// <summary>
/// Squarified treemap of the root's children. Measures its container through JS like Sunburst
/// and re-measures on browser resize. A click selects; a click on a folder with content drills into it.
/// </summary>
public class Treemap : ComponentBase, IAsyncDisposable
{
    [Parameter] public FSItem? Root { get; set; }
    [Parameter] public long GlobalMax { get; set; }
    [Parameter] public string? Selected { get; set; }
    [Parameter] public EventCallback<string> OnSelect { get; set; }
    [Parameter] public EventCallback<FSItem> OnDrill { get; set; }

    [Inject] private IJSRuntime JS { get; set; } = null!;

    public readonly record struct Cell(FSItem Node, double X, double Y, double W, double H);

    private ElementReference _el;
    private double _w, _h;
    private List<Cell> _cells = new();
    private DotNetObjectReference<Treemap>? _ref;
    private readonly string _resizeToken = Guid.NewGuid().ToString("N");
    private string _sig = "";

    private static readonly CultureInfo Ci = CultureInfo.InvariantCulture;
    private static string N(double v) => v.ToString("0.##", Ci);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "treemap");
        builder.AddElementReferenceCapture(2, r => _el = r);
        foreach (var c in _cells)
        {
            var node = c.Node;
            bool drillable = node.IsDirectory && node.Children.Count > 0;
            builder.OpenElement(3, "div");
            builder.SetKey(node.FullPath);
            builder.AddAttribute(4, "class", $"tm-cell {(Selected == node.FullPath ? "active" : "")} {(drillable ? "drill" : "")}");
            builder.AddAttribute(5, "style",
                $"left:{N(c.X)}px;top:{N(c.Y)}px;width:{N(c.W)}px;height:{N(c.H)}px;background:{Heat.Color(Heat.T(node.SizeBytes, GlobalMax), node.IsDirectory ? 1.0 : 0.82)}");
            builder.AddAttribute(6, "title", node.Name + " · " + SizeText.Format(node.SizeBytes));
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CellClick(node)));
            if (c.W > 56 && c.H > 30)
            {
                builder.OpenElement(8, "span");
                builder.AddAttribute(9, "class", "tm-name");
                builder.AddContent(10, node.Name);
                builder.CloseElement();
                builder.OpenElement(11, "span");
                builder.AddAttribute(12, "class", "tm-size");
                builder.AddContent(13, SizeText.Format(node.SizeBytes));
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    protected override void OnParametersSet() => Recompute();

    private void Recompute()
    {
        _cells = _w < 8 || _h < 8 || Root is null ? new List<Cell>() : Layout(Root.Children, 0, 0, _w, _h);
    }

    /// <summary>Squarified layout (rows whose worst aspect ratio stops improving are closed) of the
    /// items with a size, largest first, filling the rectangle x, y, w, h.</summary>
    public static List<Cell> Layout(IEnumerable<FSItem> items, double x, double y, double w, double h)
    {
        var cells = new List<Cell>();
        var list = items.Where(i => i.SizeBytes > 0).OrderByDescending(i => i.SizeBytes).ToList();
        double total = list.Sum(i => (double)i.SizeBytes);
        if (list.Count == 0 || w <= 0 || h <= 0) return cells;

        double scale = w * h / total;
        var row = new List<(FSItem Node, double Area)>();
        int k = 0;
        while (k < list.Count)
        {
            var next = (list[k], list[k].SizeBytes * scale);
            double side = Math.Min(w, h);
            if (row.Count == 0 || Worst(row.Append(next), side) <= Worst(row, side))
            {
                row.Add(next);
                k++;
            }
            else
            {
                PlaceRow(row, cells, ref x, ref y, ref w, ref h);
                row.Clear();
            }
        }
        if (row.Count > 0) PlaceRow(row, cells, ref x, ref y, ref w, ref h);
        return cells;
    }

    private static double Worst(IEnumerable<(FSItem Node, double Area)> row, double side)
    {
        double sum = 0, max = 0, min = double.MaxValue;
        foreach (var (_, a) in row) { sum += a; max = Math.Max(max, a); min = Math.Min(min, a); }
        double s2 = side * side;
        return Math.Max(s2 * max / (sum * sum), sum * sum / (s2 * min));
    }

    // Legt eine Reihe entlang der kürzeren Seite und verkleinert das Restrechteck.
    private static void PlaceRow(List<(FSItem Node, double Area)> row, List<Cell> cells, ref double x, ref double y, ref double w, ref double h)
    {
        double sum = row.Sum(r => r.Area);
        if (w >= h)
        {
            double cw = sum / h, cy = y;
            foreach (var (node, a) in row) { double ch = a / cw; cells.Add(new Cell(node, x, cy, cw, ch)); cy += ch; }
            x += cw; w -= cw;
        }
        else
        {
            double ch = sum / w, cx = x;
            foreach (var (node, a) in row) { double cw = a / ch; cells.Add(new Cell(node, cx, y, cw, ch)); cx += cw; }
            y += ch; h -= ch;
        }
    }

    private async Task CellClick(FSItem node)
    {
        await OnSelect.InvokeAsync(node.FullPath);
        if (node.IsDirectory && node.Children.Count > 0) await OnDrill.InvokeAsync(node);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            _ref = DotNetObjectReference.Create(this);
            try { await JS.InvokeVoidAsync("cytezo.onResize", _ref, _resizeToken); } catch { }
        }
        await MeasureAndMaybeRender();
    }

    private async Task MeasureAndMaybeRender()
    {
        try
        {
            var m = await JS.InvokeAsync<double[]>("cytezo.measure", _el);
            double w = m.Length > 0 ? m[0] : 0, h = m.Length > 1 ? m[1] : 0;
            string sig = $"{(int)w}x{(int)h}|{Root?.FullPath}|{Root?.SizeBytes}|{Root?.Children.Count}";
            if ((Math.Abs(w - _w) > 1 || Math.Abs(h - _h) > 1 || sig != _sig) && w > 0 && h > 0)
            {
                _w = w; _h = h; _sig = sig;
                Recompute();
                StateHasChanged();
            }
        }
        catch { }
    }

    [JSInvokable]
    public Task OnBrowserResize() => MeasureAndMaybeRender();

    public async ValueTask DisposeAsync()
    {
        try { await JS.InvokeVoidAsync("cytezo.offResize", _resizeToken); } catch { }
        _ref?.Dispose();
    }
}
