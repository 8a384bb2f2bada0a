/*
 * Draws an FSItem tree as an SVG sunburst that is sized to its container. After the first render,
 * it registers a .NET reference with JS for browser resizes, then measures the div. When the size
 * or the root's signature changes, it stores the new size, rebuilds the slices through
 * SunburstLayout.Build and re-renders. Parameter changes rebuild the slices from the last measured
 * size. Clicking a slice reports its path and asks the parent to drill into non-empty directories.
 * Disposal unregisters the resize handler by token and releases the reference.
 */
using CyteZo.App.Localization;
using CyteZo.Core.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace CyteZo.App;

/// <summary>
/// Aura concêntrica (C#/Razor). Mede o container via JS
/// (getBoundingClientRect) no primeiro render e reage a resize do navegador
/// (window.addEventListener('resize') → JSInvokable OnBrowserResize).
/// </summary>
public class Sunburst : ComponentBase, IAsyncDisposable
{
    [Parameter] public FSItem? Root { get; set; }
    [Parameter] public long GlobalMax { get; set; }
    [Parameter] public string? Selected { get; set; }
    [Parameter] public EventCallback<string> OnSelect { get; set; }
    [Parameter] public EventCallback<FSItem> OnDrill { get; set; }

    private ElementReference _el;
    private double _w, _h, _cx, _cy, _radius;
    private List<SunburstLayout.Slice> _slices = new();
    private DotNetObjectReference<Sunburst>? _ref;
    /// <summary>
    /// The same token goes to both cytezo.onResize and cytezo.offResize, which pairs this
    /// instance's registration with its removal.
    /// </summary>
    private readonly string _resizeToken = Guid.NewGuid().ToString("N");
    /// <summary>
    /// The signature of the last applied measurement. It is empty at first, so the first
    /// measurement with a positive size differs and is applied.
    /// </summary>
    private string _sig = "";

    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private Localizer Loc { get; set; } = null!;

    private static readonly System.Globalization.CultureInfo Ci = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// Formats with at most two decimals in invariant culture, so SVG attributes use '.' in any
    /// locale; for example, 123.456 becomes "123.46".
    /// </summary>
    private static string N(double v) => v.ToString("0.##", Ci);

    /// <summary>
    /// Names longer than 16 characters are cut to 15 plus an ellipsis, so the label is at most 16
    /// characters.
    /// </summary>
    private string CenterName => Root is null ? "" : (Root.Name.Length <= 16 ? Root.Name : Root.Name[..15] + "…");

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sunburst");
        builder.AddElementReferenceCapture(2, r => _el = r);
        // When nothing is drawn, the empty div is still emitted, so _el is captured and can be
        // measured after render.
        if (_w > 8 && _h > 8 && Root is not null && _slices.Count > 0)
        {
            builder.OpenElement(3, "svg");
            builder.AddAttribute(4, "width", N(_w));
            builder.AddAttribute(5, "height", N(_h));
            builder.AddAttribute(6, "viewBox", $"0 0 {N(_w)} {N(_h)}");
            foreach (var s in _slices)
            {
                double heat = Heat.T(s.Node.SizeBytes, GlobalMax);
                bool drillable = s.Node.IsDirectory && s.Node.Children.Count > 0;
                builder.OpenElement(7, "path");
                builder.AddAttribute(8, "d", s.Path);
                // Fill comes from the size relative to GlobalMax; files pass 0.82 where
                // directories pass 1.0.
                builder.AddAttribute(9, "fill", Heat.Color(heat, s.Node.IsDirectory ? 1.0 : 0.82));
                builder.AddAttribute(10, "class", $"sb-slice {(Selected == s.Node.FullPath ? "active" : "")} {(drillable ? "drill" : "")}");
                builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SliceClick(s.Node)));
                builder.OpenElement(12, "title");
                builder.AddContent(13, s.Node.Name);
                builder.AddMarkupContent(14, " · ");
                builder.AddContent(15, SizeText.Format(s.Node.SizeBytes));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.OpenElement(16, "circle");
            builder.AddAttribute(17, "cx", N(_cx));
            builder.AddAttribute(18, "cy", N(_cy));
            // The center disc is 22% of the outer radius minus 1; for a radius of 144 that gives
            // 30.68.
            builder.AddAttribute(19, "r", N(_radius * 0.22 - 1));
            builder.AddAttribute(20, "class", "sb-center");
            builder.CloseElement();
            builder.OpenElement(22, "text");
            builder.AddAttribute(23, "x", N(_cx));
            builder.AddAttribute(24, "y", N(_cy - 3));
            builder.AddAttribute(25, "class", "sb-c-name");
            builder.AddAttribute(26, "text-anchor", "middle");
            builder.AddContent(27, CenterName);
            builder.CloseElement();
            builder.OpenElement(29, "text");
            builder.AddAttribute(30, "x", N(_cx));
            builder.AddAttribute(31, "y", N(_cy + 13));
            builder.AddAttribute(32, "class", "sb-c-size");
            builder.AddAttribute(33, "text-anchor", "middle");
            builder.AddContent(34, SizeText.Format(Root.SizeBytes));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    protected override void OnParametersSet() => Recompute();

    private void Recompute()
    {
        // Without a usable size or root, the slices are cleared, so the render shows only the
        // empty div.
        if (_w < 8 || _h < 8 || Root is null) { _slices = new List<SunburstLayout.Slice>(); return; }
        _cx = _w / 2; _cy = _h / 2;
        // Half the smaller side minus a 6 px margin; a 400x300 container gives a center of
        // (200,150) and a radius of 144.
        _radius = Math.Min(_w, _h) / 2 - 6;
        _slices = SunburstLayout.Build(Root, _cx, _cy, _radius, 4);
    }

    private async Task SliceClick(FSItem node)
    {
        await OnSelect.InvokeAsync(node.FullPath);
        // Selection is always reported first. Drilling uses the same non-empty-directory test as
        // the "drill" class.
        if (node.IsDirectory && node.Children.Count > 0) await OnDrill.InvokeAsync(node);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            _ref = DotNetObjectReference.Create(this);
            // A failed registration is ignored, so the component still re-measures after each
            // render but not on window resizes.
            try { await JS.InvokeVoidAsync("cytezo.onResize", _ref, _resizeToken); } catch { }
        }
        // This runs after every render. The StateHasChanged it may trigger causes another render
        // and measurement, which then finds the same size and signature and stops.
        await MeasureAndMaybeRender();
    }

    private async Task MeasureAndMaybeRender()
    {
        try
        {
            var m = await JS.InvokeAsync<double[]>("cytezo.measure", _el);
            double w = m.Length > 0 ? m[0] : 0, h = m.Length > 1 ? m[1] : 0;
            // Includes the root's path, size and child count, so a new or changed root in an
            // unchanged container still forces a recompute.
            string sig = $"{(int)w}x{(int)h}|{Root?.FullPath}|{Root?.SizeBytes}|{Root?.Children.Count}";
            if (Math.Abs(w - _w) > 1 || Math.Abs(h - _h) > 1 || sig != _sig)
            {
                // A zero width or height, such as a hidden container, keeps the previous size,
                // slices and signature.
                if (w > 0 && h > 0)
                {
                    _w = w; _h = h; _sig = sig;
                    Recompute();
                    StateHasChanged();
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Called from JS through _ref on each browser resize.
    /// </summary>
    [JSInvokable]
    public Task OnBrowserResize() => MeasureAndMaybeRender();

    public async ValueTask DisposeAsync()
    {
        // Unregisters first, ignoring JS errors, then disposes the reference that JS held.
        try { await JS.InvokeVoidAsync("cytezo.offResize", _resizeToken); } catch { }
        _ref?.Dispose();
    }
}
