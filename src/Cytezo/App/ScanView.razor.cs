/*
 * Renders the scan screen as a hand-built Blazor component. It has a header for choosing a volume,
 * path and minimum size and for starting or cancelling a scan, a status line, a filterable result
 * tree, a treemap or sunburst view with breadcrumbs, and a right-click menu. StartScan starts
 * Scan.ScanAsync and polls it every 250 ms, placing the live snapshot in _display and finally
 * Scan.Root. After each change it recomputes _globalMax and, when a query is active, the filtered
 * copy. The tree, the visualization and the context actions all read _display. Nodes are found
 * again by FullPath, because every snapshot replaces the whole tree. The keyboard handler is
 * registered in JavaScript after the first render and removed in DisposeAsync using the same
 * token.
 */
using System.Globalization;
using System.IO;
using CyteZo.App.Localization;
using CyteZo.App.Services;
using CyteZo.Core.Models;
using CyteZo.Core.Platform;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace CyteZo.App;

/// <summary>
/// Implements IAsyncDisposable so the JavaScript key handler can be removed asynchronously when the
/// component goes away.
/// </summary>
public class ScanView : ComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private ElevationService Elevation { get; set; } = null!;
    [Inject] private ScanService Scan { get; set; } = null!;
    /// <summary>
    /// Read only once, in OnInitialized. Volumes that appear or disappear later are not listed
    /// until the component is created again.
    /// </summary>
    [Inject] private IVolumeProvider Volumes { get; set; } = null!;
    [Inject] private Localizer Loc { get; set; } = null!;

    /// <summary>
    /// Invoked with "scan" or "settings" by the two tab buttons in the header.
    /// </summary>
    [Parameter] public EventCallback<string> OnNavigate { get; set; }

    /// <summary>
    /// Filled from the volume provider at initialization and used for the dropdown and for
    /// CurrentVolume.
    /// </summary>
    private List<VolumeInfo> _volumes = new();
    private string _path = "";
    /// <summary>
    /// Minimum entry size in megabytes. StartScan converts it to bytes, so the default of 50
    /// becomes 52,428,800.
    /// </summary>
    private int _minMb = 50;

    // Baum-/Viz-State
    private readonly HashSet<string> _expanded = new();
    /// <summary>
    /// Controls whether the visualization pane or the small "show" button is rendered next to the
    /// tree.
    /// </summary>
    private bool _vizOpen = true;
    /// <summary>
    /// Any value other than "sunburst" renders the Treemap component.
    /// </summary>
    private string _vizMode = "treemap"; // "treemap" | "sunburst"
    private string? _selVolId;
    /// <summary>
    /// Set when a launch path was supplied. It is consumed exactly once in the first
    /// OnAfterRenderAsync.
    /// </summary>
    private bool _autoScan;
    private bool _selOpen;
    /// <summary>
    /// Each poll replaces this whole tree with a new snapshot. Node references held elsewhere, such
    /// as _ctxItem, can therefore point into an older tree.
    /// </summary>
    private FSItem? _display;   // Live-Snapshot während des Scans, sonst Scan.Root
    /// <summary>
    /// Shared scale passed to every TreeNode and to the treemap and sunburst, so all of them
    /// measure sizes against the same largest item.
    /// </summary>
    private long _globalMax;    // einmal pro Snapshot berechnet
    /// <summary>
    /// The selection is a path string, shared by the tree and both visualizations, so it stays
    /// valid across snapshot replacements.
    /// </summary>
    private string? _selected;
    /// <summary>
    /// Stored as a path rather than a node so it survives snapshot replacement. VizRoot resolves it
    /// against the current _display on every read.
    /// </summary>
    private string? _vizRootPath;
    /// <summary>
    /// A random per-instance token passed to both cytezo.onKey and cytezo.offKey, so that
    /// unregistering refers to this instance's own registration.
    /// </summary>
    private readonly string _keyToken = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Created on the first render so JavaScript can call OnGlobalKey, and disposed in
    /// DisposeAsync.
    /// </summary>
    private DotNetObjectReference<ScanView>? _keyRef;

    // Suche im Baum
    private string _query = "";
    /// <summary>
    /// A pruned copy of _display that holds only branches containing matches. RecomputeFilter
    /// rebuilds it, and it is null whenever no query is active.
    /// </summary>
    private FSItem? _filtered;
    /// <summary>
    /// Kept apart from _expanded, so filtering can expand matches freely and clearing the query
    /// brings back the manual expansion of the normal tree.
    /// </summary>
    private readonly HashSet<string> _filterExpanded = new();
    /// <summary>
    /// Counts matching nodes, excluding the root, during the last FilterNode pass.
    /// </summary>
    private int _matchCount;
    /// <summary>
    /// A query of only spaces does not count as filtering, although it still shows the clear
    /// button.
    /// </summary>
    private bool Filtering => !string.IsNullOrWhiteSpace(_query);

    // Rechtsklick-Kontextmenü
    private bool _ctxOpen;
    /// <summary>
    /// The node the menu acts on. It may come from the filtered copy or from an older snapshot, so
    /// some actions look it up again by path.
    /// </summary>
    private FSItem? _ctxItem;
    /// <summary>
    /// Viewport coordinates, already clamped by ShowContext so the menu stays on screen.
    /// </summary>
    private double _ctxX, _ctxY;

    /// <summary>
    /// Falls back to the first volume when the selected id matches none. It is null only when no
    /// volumes exist.
    /// </summary>
    private VolumeInfo? CurrentVolume => _volumes.FirstOrDefault(v => v.Identifier == _selVolId) ?? _volumes.FirstOrDefault();

    /// <summary>
    /// Falls back to _display when the stored path is not found in the current snapshot. The
    /// visualization therefore always has a root once a display tree exists.
    /// </summary>
    private FSItem? VizRoot => _display == null ? null
        : (_vizRootPath == null ? _display : FindNode(_display, _vizRootPath) ?? _display);

    /// <summary>Pfad vom Scan-Root bis zur aktuellen Viz-Root (Breadcrumb).</summary>
    private List<FSItem> Crumbs
    {
        // Recomputed on each access by walking the tree, so the renderer reads it once per render
        // into a local.
        get
        {
            if (_display == null) return new();
            var root = VizRoot ?? _display;
            // PathTo returns the chain from the scan root down to the visualization root. For a
            // scan root C:\ and a visualization root C:\Users\a nested under C:\Users, this gives
            // [C:\, C:\Users, C:\Users\a]. If the path is not found, only the scan root is
            // returned.
            return PathTo(_display, root.FullPath) ?? new List<FSItem> { _display };
        }
    }

    /// <summary>
    /// Shows the file system name, or the localized word for volume when the provider reports none.
    /// </summary>
    private string CapOf(VolumeInfo v) =>
        string.IsNullOrEmpty(v.FileSystem) ? Loc["Volume"] : v.FileSystem;

    /// <summary>
    /// Rounded percentage of used space. With a total of 500 and 125 free, (500-125)/500*100 gives
    /// 75. A total of zero or less returns 0 instead of dividing by it.
    /// </summary>
    private static int UsedPct(VolumeInfo v) =>
        v.TotalBytes <= 0 ? 0 : (int)Math.Round((v.TotalBytes - v.FreeBytes) / (double)v.TotalBytes * 100.0);

    /// <summary>
    /// True from the moment a scan starts and for as long as a result exists. It decides between
    /// the empty start screen and the tree and visualization layout.
    /// </summary>
    private bool ShowTree => Scan.IsScanning || Scan.Root != null;

    // --- Ansicht ---
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The tree is built by hand. Each sequence number identifies a fixed source position for
        // Blazor's diffing, so numbers must stay constant and unique within a region. Elements
        // added inside a loop reuse the same numbers on every iteration.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "scan");

        // Kopfzeile: Marke, Volume-Auswahl, Pfad, Mindestgrösse, Scan-Knopf, Tabs
        builder.OpenElement(2, "header");
        builder.AddAttribute(3, "class", "appbar scanbar");
        builder.AddMarkupContent(4, "<div class=\"brand\"><span class=\"brand-mark\"><img src=\"assets/cytezo-mark.svg\" alt=\"CyteZo\"></span>\n<span class=\"brand-name\">CyteZo</span></div>");

        // Evaluated once, because CurrentVolume searches the list on each access.
        var cur = CurrentVolume;
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "select tb-vol");
        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "class", "select-btn");
        builder.AddAttribute(9, "title", Loc["Volume wählen"]);
        // Only flips the dropdown open or closed. Choosing an entry goes through SelectVolume.
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _selOpen = !_selOpen; }));
        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "style", "color:var(--accent);display:grid;place-items:center");
        // The icon is drawn in its own region, so the numbers that follow can continue
        // independently of the icon's inner numbering.
        AddIcon(builder, 13, (cur?.IsNetwork ?? false) ? "network" : "harddrive", 17);
        builder.CloseElement();
        builder.OpenElement(17, "span");
        builder.AddAttribute(18, "class", "sb-main");
        builder.OpenElement(19, "span");
        builder.AddAttribute(20, "class", "sb-vol");
        builder.AddContent(21, cur?.Identifier ?? "—");
        builder.CloseElement();
        if (cur != null)
        {
            builder.OpenElement(22, "span");
            builder.AddAttribute(23, "class", "sb-cap");
            builder.AddContent(24, cur.IsNetwork ? Loc["Netzwerk"] : CapOf(cur));
            builder.AddMarkupContent(25, " · ");
            builder.AddContent(26, SizeText.Format(cur.TotalBytes));
            builder.CloseElement();
        }
        builder.CloseElement();
        AddIcon(builder, 28, "chevdown", 15, style: "color:var(--faint)");
        builder.CloseElement();

        if (_selOpen)
        {
            // A full-area backdrop behind the menu closes the dropdown when a click lands outside
            // it.
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "select-backdrop");
            builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _selOpen = false; }));
            builder.CloseElement();
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "select-menu");
            // Each foreach iteration has its own v, so every option's click handler selects its
            // own volume.
            foreach (var v in _volumes)
            {
                builder.OpenElement(38, "div");
                builder.AddAttribute(39, "class", "select-opt " + (v.Identifier == _selVolId ? "sel" : ""));
                builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { SelectVolume(v.Identifier); }));
                builder.OpenElement(41, "span");
                builder.AddAttribute(42, "style", "color:var(--accent);display:grid;place-items:center");
                AddIcon(builder, 43, v.IsNetwork ? "network" : "harddrive", 18);
                builder.CloseElement();
                builder.OpenElement(47, "div");
                builder.AddAttribute(48, "style", "flex:1;min-width:0");
                builder.OpenElement(49, "div");
                builder.AddAttribute(50, "style", "display:flex;justify-content:space-between;gap:8px");
                builder.OpenElement(51, "b");
                builder.AddAttribute(52, "style", "font-weight:700");
                builder.AddContent(53, v.Identifier);
                builder.CloseElement();
                builder.OpenElement(55, "span");
                builder.AddAttribute(56, "style", "color:var(--muted);font-size:12px;font-family:var(--mono)");
                builder.AddContent(57, SizeText.Format(v.FreeBytes));
                builder.AddContent(58, " ");
                builder.AddContent(59, Loc["frei"]);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(61, "div");
                builder.AddAttribute(62, "style", "font-size:12px;color:var(--muted)");
                builder.AddContent(63, v.IsNetwork ? Loc["Netzwerk"] : CapOf(v));
                builder.AddMarkupContent(64, " · ");
                builder.AddContent(65, SizeText.Format(v.TotalBytes));
                builder.CloseElement();
                builder.OpenElement(67, "div");
                builder.AddAttribute(68, "class", "vol-meter");
                builder.OpenElement(69, "i");
                // The fraction UsedPct/100 is passed to Heat.Color, so 75 % used becomes 0.75 on a
                // scale where 1 is the maximum.
                builder.AddAttribute(70, "style", $"width:{UsedPct(v)}%;background:{Heat.Color(UsedPct(v) / 100d, 1d)}");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(72, "div");
        builder.AddAttribute(73, "class", "path-wrap tb-path");
        builder.OpenElement(74, "input");
        builder.AddAttribute(75, "class", "input mono");
        builder.AddAttribute(76, "spellcheck", "false");
        builder.AddAttribute(77, "placeholder", "Pfad oder \\\\Server\\Freigabe …");
        // Formats the current value for the input. Together with the binder below, this forms the
        // equivalent of a two-way binding.
        builder.AddAttribute(78, "value", BindConverter.FormatValue(_path));
        // Writes _path on every keystroke ("oninput"), so the scan button's disabled state follows
        // the typing immediately.
        builder.AddAttribute(79, "oninput", EventCallback.Factory.CreateBinder(this, value => { _path = value!; }, _path));
        // Tells the renderer that this event updates the "value" attribute, so the field keeps the
        // user's input during diffing.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.OpenElement(81, "button");
        builder.AddAttribute(82, "class", "btn btn-icon");
        builder.AddAttribute(83, "title", Loc["Ordner durchsuchen…"]);
        builder.AddAttribute(84, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Browse));
        AddIcon(builder, 85, "folder", 16);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(89, "div");
        builder.AddAttribute(90, "class", "tb-min");
        builder.OpenElement(91, "input");
        builder.AddAttribute(92, "class", "input");
        builder.AddAttribute(93, "type", "number");
        builder.AddAttribute(94, "min", "0");
        builder.AddAttribute(95, "title", Loc["Minimale Grösse (MB)"]);
        // Uses the invariant culture so the number is written and parsed the same way regardless
        // of the UI language.
        builder.AddAttribute(96, "value", BindConverter.FormatValue(_minMb, CultureInfo.InvariantCulture));
        // Bound to "onchange", so _minMb changes only when the field is committed. A negative
        // entry is accepted here and clamped to 0 in StartScan.
        builder.AddAttribute(97, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => { _minMb = value; }, _minMb, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(99, "<span class=\"unit\">MB</span>");
        builder.CloseElement();

        // While a scan runs, the scan button is replaced by a cancel button in the same place.
        if (Scan.IsScanning)
        {
            builder.OpenElement(100, "button");
            builder.AddAttribute(101, "class", "btn btn-danger tb-go");
            builder.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            AddIcon(builder, 103, "x", 16);
            builder.AddContent(106, " ");
            builder.AddContent(107, Loc["Abbrechen"]);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(108, "button");
            builder.AddAttribute(109, "class", "btn btn-primary tb-go");
            builder.AddAttribute(110, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartScan));
            // Disabled for a blank path. StartScan checks the path again because keyboard
            // shortcuts and auto-scan bypass this button.
            builder.AddAttribute(111, "disabled", string.IsNullOrWhiteSpace(_path));
            AddIcon(builder, 112, "radar", 16);
            builder.AddContent(115, " ");
            builder.AddContent(116, Loc["Scannen"]);
            builder.CloseElement();
        }

        builder.OpenElement(117, "div");
        builder.AddAttribute(118, "class", "tabs");
        builder.OpenElement(119, "button");
        builder.AddAttribute(120, "class", "tab active");
        builder.AddAttribute(121, "title", Loc["Scan"]);
        // The tab for this view only re-reports "scan". Actual switching is left to the parent
        // through OnNavigate.
        builder.AddAttribute(122, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnNavigate.InvokeAsync("scan")));
        AddIcon(builder, 123, "radar", 17);
        builder.CloseElement();
        builder.OpenElement(127, "button");
        builder.AddAttribute(128, "class", "tab");
        builder.AddAttribute(129, "title", Loc["Einstellungen"]);
        builder.AddAttribute(130, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnNavigate.InvokeAsync("settings")));
        AddIcon(builder, 131, "settings", 17);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Statuszeile
        if (ShowTree && Scan.Progress != null)
        {
            builder.OpenElement(134, "div");
            builder.AddAttribute(135, "class", "statusline");
            if (Scan.IsScanning)
            {
                builder.OpenElement(136, "span");
                builder.AddAttribute(137, "class", "status-state");
                builder.AddMarkupContent(138, "<span class=\"spinner\"></span> ");
                builder.AddContent(139, Loc["Scanne…"]);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(140, "span");
                builder.AddAttribute(141, "class", "status-state done");
                AddIcon(builder, 142, "check", 16, stroke: 2.4);
                builder.AddContent(146, " ");
                builder.AddContent(147, Loc["Fertig"]);
                builder.CloseElement();
            }
            builder.OpenElement(148, "span");
            builder.AddAttribute(149, "class", "status-counts");
            builder.OpenElement(150, "b");
            builder.AddContent(151, SizeText.Int(Scan.Progress.FileCount));
            builder.CloseElement();
            builder.AddContent(152, " ");
            builder.AddContent(153, Loc["Dateien"]);
            builder.AddContent(154, " ");
            builder.AddMarkupContent(155, "<span class=\"dot\">·</span> ");
            builder.OpenElement(156, "b");
            builder.AddContent(157, SizeText.Int(Scan.Progress.DirectoryCount));
            builder.CloseElement();
            builder.AddContent(158, " ");
            builder.AddContent(159, Loc["Ordner"]);
            builder.AddContent(160, " ");
            builder.AddMarkupContent(161, "<span class=\"dot\">·</span> ");
            builder.OpenElement(162, "b");
            builder.AddContent(163, SizeText.Format(Scan.Progress.TotalBytes));
            builder.CloseElement();
            builder.CloseElement();
            // Counts folders that could not be read. The group appears only when at least one
            // error occurred.
            if (Scan.Progress.Errors > 0)
            {
                builder.OpenElement(164, "span");
                builder.AddAttribute(165, "class", "status-err-group");
                builder.OpenElement(166, "span");
                builder.AddAttribute(167, "class", "status-err");
                builder.AddAttribute(168, "title", Loc["Ordner ohne Zugriffsberechtigung"]);
                AddIcon(builder, 169, "lock", 13);
                builder.AddContent(172, " ");
                builder.AddContent(173, SizeText.Int(Scan.Progress.Errors));
                builder.AddContent(174, " ");
                builder.AddContent(175, Loc["ohne Zugriff"]);
                builder.CloseElement();
                // The restart offer appears only where elevation is supported and the process is
                // not already elevated.
                if (Elevation.IsSupported && !Elevation.IsElevated)
                {
                    builder.OpenElement(176, "button");
                    builder.AddAttribute(177, "class", "admin-cta");
                    builder.AddAttribute(178, "title", Loc["Als Administrator neu starten – für Systemordner ohne Zugriff"]);
                    builder.AddAttribute(179, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RestartAsAdmin));
                    AddIcon(builder, 180, "shield", 12);
                    builder.AddContent(183, " ");
                    builder.AddContent(184, Loc["Als Admin starten"]);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            // The folder currently being read is shown only during the scan and only when the
            // progress reports one.
            if (Scan.IsScanning && !string.IsNullOrEmpty(Scan.Progress.CurrentPath))
            {
                builder.OpenElement(185, "span");
                builder.AddAttribute(186, "class", "status-path");
                builder.AddAttribute(187, "title", Scan.Progress.CurrentPath);
                builder.AddContent(188, Scan.Progress.CurrentPath);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Rendered independently of ShowTree, so an error is visible on the start screen as well
        // as over the results.
        if (Scan.Error != null)
        {
            builder.OpenElement(189, "div");
            builder.AddAttribute(190, "class", "statusline");
            builder.OpenElement(191, "span");
            builder.AddAttribute(192, "class", "status-err");
            AddIcon(builder, 193, "x", 13);
            builder.AddContent(196, " ");
            builder.AddContent(197, Scan.Error);
            builder.CloseElement();
            builder.CloseElement();
        }

        // No scan has run and no result was restored, so the start screen is shown with its own
        // scan button.
        if (!ShowTree)
        {
            // Leerzustand vor dem ersten Scan
            builder.OpenElement(198, "div");
            builder.AddAttribute(199, "class", "empty");
            builder.OpenElement(200, "div");
            builder.AddAttribute(201, "class", "empty-inner");
            builder.OpenElement(202, "div");
            builder.AddAttribute(203, "class", "empty-glyph");
            AddIcon(builder, 204, "radar", 42, stroke: 1.4);
            builder.CloseElement();
            builder.OpenElement(209, "h3");
            builder.AddContent(210, Loc["Bereit zum Scannen"]);
            builder.CloseElement();
            builder.OpenElement(212, "p");
            builder.AddContent(213, Loc["Volume oder Pfad wählen und „Scannen“ klicken."]);
            builder.AddContent(214, " CyteZo ");
            builder.AddContent(215, Loc["zeigt dir dann, was deinen Speicher belegt — grösste Elemente zuerst."]);
            builder.CloseElement();
            builder.OpenElement(217, "button");
            builder.AddAttribute(218, "class", "btn btn-primary");
            builder.AddAttribute(219, "style", "margin-top:4px");
            builder.AddAttribute(220, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartScan));
            // Follows the same blank-path rule as the header button.
            builder.AddAttribute(221, "disabled", string.IsNullOrWhiteSpace(_path));
            AddIcon(builder, 222, "radar", 16);
            builder.AddContent(225, " ");
            builder.AddContent(226, Loc["Jetzt scannen"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(227, "div");
            builder.AddAttribute(228, "class", "scan-body");

            // Baum
            builder.OpenElement(229, "div");
            builder.AddAttribute(230, "class", "tree-pane");
            builder.OpenElement(231, "div");
            builder.AddAttribute(232, "class", "tree-toolbar");
            builder.OpenElement(233, "span");
            builder.AddAttribute(234, "class", "search");
            AddIcon(builder, 235, "search", 15);
            builder.OpenElement(239, "input");
            builder.AddAttribute(240, "value", _query);
            builder.AddAttribute(241, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnQueryInput));
            builder.AddAttribute(242, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnSearchKey));
            builder.AddAttribute(243, "placeholder", Loc["Im Ergebnis filtern…"]);
            builder.AddAttribute(244, "spellcheck", "false");
            builder.CloseElement();
            if (!string.IsNullOrEmpty(_query))
            {
                builder.OpenElement(245, "button");
                builder.AddAttribute(246, "class", "clear");
                builder.AddAttribute(247, "title", Loc["Filter löschen (Esc)"]);
                builder.AddAttribute(248, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearQuery));
                AddIcon(builder, 249, "x", 14);
                builder.CloseElement();
            }
            builder.CloseElement();
            if (Filtering)
            {
                builder.OpenElement(252, "span");
                builder.AddAttribute(253, "class", "match-count");
                builder.AddContent(254, SizeText.Int(_matchCount));
                builder.AddContent(255, " ");
                builder.AddContent(256, Loc["Treffer"]);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(258, "div");
            builder.AddAttribute(259, "class", "tree-head");
            builder.OpenElement(260, "span");
            builder.AddContent(261, Loc["Name"]);
            builder.CloseElement();
            builder.OpenElement(263, "span");
            builder.AddContent(264, Loc["Anteil"]);
            builder.CloseElement();
            builder.OpenElement(266, "span");
            builder.AddAttribute(267, "class", "th-r");
            builder.AddContent(268, Loc["Grösse"]);
            builder.CloseElement();
            builder.AddMarkupContent(269, "<span></span>");
            builder.CloseElement();

            builder.OpenElement(271, "div");
            builder.AddAttribute(272, "class", "tree-scroll");
            // While filtering, the tree shows the pruned copy with its own expansion set.
            // Otherwise it shows the live or final tree with the manual set. The two are paired so
            // toggles land in the set that is on display.
            var shown = Filtering ? _filtered : _display;
            var openSet = Filtering ? _filterExpanded : _expanded;
            if (shown != null && shown.Children.Count > 0)
            {
                // Only the root's children are rendered at depth 0; the root itself is never a
                // row. Each TreeNode receives the root size for its share column and _globalMax
                // for its bar scale.
                foreach (var n in shown.Children)
                {
                    builder.OpenComponent<TreeNode>(273);
                    builder.AddComponentParameter(274, "Item", n);
                    builder.AddComponentParameter(275, "Depth", 0);
                    builder.AddComponentParameter(276, "ParentSize", shown.SizeBytes);
                    builder.AddComponentParameter(277, "GlobalMax", _globalMax);
                    builder.AddComponentParameter(278, "Expanded", openSet);
                    builder.AddComponentParameter(279, "Selected", _selected);
                    builder.AddComponentParameter(280, "OnToggle", EventCallback.Factory.Create<string>(this, ToggleExpand));
                    builder.AddComponentParameter(281, "OnSelect", EventCallback.Factory.Create<string>(this, OnSelectNode));
                    builder.AddComponentParameter(282, "OnContext", EventCallback.Factory.Create<(FSItem, double, double)>(this, ShowContext));
                    // The query is passed only while filtering, and null otherwise.
                    builder.AddComponentParameter(283, "Query", Filtering ? _query : null);
                    builder.CloseComponent();
                }
            }
            else if (Filtering)
            {
                builder.OpenElement(284, "div");
                builder.AddAttribute(285, "class", "empty");
                builder.OpenElement(286, "div");
                builder.AddAttribute(287, "class", "empty-inner");
                builder.OpenElement(288, "p");
                builder.AddContent(289, Loc["Keine Treffer für"]);
                builder.AddMarkupContent(290, " „");
                builder.AddContent(291, _query);
                builder.AddContent(292, "\".");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (!Scan.IsScanning)
            {
                builder.OpenElement(293, "div");
                builder.AddAttribute(294, "class", "empty");
                builder.OpenElement(295, "div");
                builder.AddAttribute(296, "class", "empty-inner");
                builder.OpenElement(297, "p");
                builder.AddContent(298, Loc["Keine Einträge über der Mindestgrösse."]);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            // Visualisierung
            if (_vizOpen)
            {
                builder.OpenElement(299, "div");
                builder.AddAttribute(300, "class", "splitter");
                builder.AddAttribute(301, "title", Loc["Ziehen zum Anpassen der Breite"]);
                builder.CloseElement();
                builder.OpenElement(303, "div");
                builder.AddAttribute(304, "class", "viz-pane");
                builder.OpenElement(305, "div");
                builder.AddAttribute(306, "class", "viz-head");
                builder.OpenElement(307, "div");
                builder.AddAttribute(308, "class", "viz-title");
                builder.AddContent(309, Loc["Visualisierung"]);
                builder.AddContent(310, " ");
                builder.OpenElement(311, "small");
                builder.AddContent(312, SizeText.Format(VizRoot?.SizeBytes ?? 0));
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(314, "div");
                builder.AddAttribute(315, "class", "viz-head-actions");
                builder.OpenElement(316, "div");
                builder.AddAttribute(317, "class", "viz-modes");
                builder.OpenElement(318, "button");
                builder.AddAttribute(319, "class", _vizMode == "treemap" ? "on" : "");
                builder.AddAttribute(320, "title", "Treemap");
                builder.AddAttribute(321, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _vizMode = "treemap"; }));
                AddIcon(builder, 322, "grid", 15);
                builder.CloseElement();
                builder.OpenElement(326, "button");
                builder.AddAttribute(327, "class", _vizMode == "sunburst" ? "on" : "");
                builder.AddAttribute(328, "title", "Sunburst");
                builder.AddAttribute(329, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _vizMode = "sunburst"; }));
                AddIcon(builder, 330, "sunburst", 15);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(334, "button");
                builder.AddAttribute(335, "class", "viz-hide");
                builder.AddAttribute(336, "title", Loc["Visualisierung ausblenden"]);
                builder.AddAttribute(337, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _vizOpen = false; }));
                AddIcon(builder, 338, "eye-off", 15);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(342, "div");
                builder.AddAttribute(343, "class", "crumbs");
                // Read once per render, because Crumbs walks the whole tree on each access.
                var crumbs = Crumbs;
                for (int i = 0; i < crumbs.Count; i++)
                {
                    var crumb = crumbs[i];
                    // crumb and last are declared inside the loop, so each breadcrumb's click
                    // lambda captures its own values rather than the final ones.
                    bool last = i == crumbs.Count - 1;
                    if (i > 0) builder.AddMarkupContent(344, "<span class=\"crumb-sep\">›</span>");
                    builder.OpenElement(345, "span");
                    builder.AddAttribute(346, "class", "crumb " + (last ? "cur" : ""));
                    builder.AddAttribute(347, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { CrumbClick(crumb, last); }));
                    // The first crumb is always labelled with the localized root word instead of
                    // the scan root's name.
                    builder.AddContent(348, i == 0 ? Loc["Wurzel"] : crumb.Name);
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.OpenElement(350, "div");
                builder.AddAttribute(351, "class", "treemap-wrap");
                // Both visualizations receive the same root, scale and selection. Drilling in
                // either one changes _vizRootPath through DrillTo.
                if (_vizMode == "sunburst")
                {
                    builder.OpenComponent<Sunburst>(352);
                    builder.AddComponentParameter(353, "Root", VizRoot);
                    builder.AddComponentParameter(354, "GlobalMax", _globalMax);
                    builder.AddComponentParameter(355, "Selected", _selected);
                    builder.AddComponentParameter(356, "OnSelect", EventCallback.Factory.Create<string>(this, OnSelectNode));
                    builder.AddComponentParameter(357, "OnDrill", EventCallback.Factory.Create<FSItem>(this, DrillTo));
                    builder.CloseComponent();
                }
                else
                {
                    builder.OpenComponent<Treemap>(358);
                    builder.AddComponentParameter(359, "Root", VizRoot);
                    builder.AddComponentParameter(360, "GlobalMax", _globalMax);
                    builder.AddComponentParameter(361, "Selected", _selected);
                    builder.AddComponentParameter(362, "OnSelect", EventCallback.Factory.Create<string>(this, OnSelectNode));
                    builder.AddComponentParameter(363, "OnDrill", EventCallback.Factory.Create<FSItem>(this, DrillTo));
                    builder.CloseComponent();
                }
                builder.CloseElement();

                builder.OpenElement(365, "div");
                builder.AddAttribute(366, "class", "viz-foot");
                builder.OpenElement(367, "div");
                builder.AddAttribute(368, "class", "legend");
                builder.OpenElement(369, "span");
                builder.AddContent(370, Loc["klein"]);
                builder.CloseElement();
                builder.AddMarkupContent(371, "<span class=\"grad\"></span>");
                builder.OpenElement(372, "span");
                builder.AddContent(373, Loc["gross"]);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(374, "button");
                builder.AddAttribute(375, "class", "viz-show");
                builder.AddAttribute(376, "title", Loc["Visualisierung einblenden"]);
                builder.AddAttribute(377, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _vizOpen = true; }));
                AddIcon(builder, 378, "chevron", 16, stroke: 2.4, style: "transform:rotate(180deg)");
                AddIcon(builder, 384, "grid", 18);
                builder.OpenElement(388, "span");
                builder.AddContent(389, Loc["Visualisierung einblenden"]);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Kontextmenü
        if (_ctxOpen && _ctxItem != null)
        {
            builder.OpenElement(390, "div");
            builder.AddAttribute(391, "class", "ctx-backdrop");
            builder.AddAttribute(392, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseCtx));
            builder.AddAttribute(393, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, CloseCtx));
            // Prevents the browser's own context menu when right-clicking the backdrop. The same
            // click only closes this menu.
            builder.AddEventPreventDefaultAttribute(394, "oncontextmenu", true);
            builder.CloseElement();
            builder.OpenElement(396, "div");
            builder.AddAttribute(397, "class", "ctx-menu");
            // Coordinates are truncated to whole pixels for the inline position.
            builder.AddAttribute(398, "style", $"left:{(int)_ctxX}px;top:{(int)_ctxY}px");
            builder.OpenElement(399, "div");
            builder.AddAttribute(400, "class", "ctx-title");
            builder.AddAttribute(401, "title", _ctxItem.FullPath);
            builder.AddContent(402, _ctxItem.Name);
            builder.CloseElement();
            AddMenuItem(builder, 404, EventCallback.Factory.Create<MouseEventArgs>(this, CtxReveal), "external", Loc["Im Explorer öffnen"]);
            AddMenuItem(builder, 413, EventCallback.Factory.Create<MouseEventArgs>(this, CtxOpen),
                _ctxItem.IsDirectory ? "folder-open" : "file",
                _ctxItem.IsDirectory ? Loc["Ordner öffnen"] : Loc["Datei öffnen"]);
            builder.AddMarkupContent(421, "<div class=\"ctx-sep\"></div>");
            AddMenuItem(builder, 422, EventCallback.Factory.Create<MouseEventArgs>(this, CtxCopyPath), "copy", Loc["Pfad kopieren"]);
            AddMenuItem(builder, 431, EventCallback.Factory.Create<MouseEventArgs>(this, CtxCopyName), "copy", Loc["Name kopieren"]);
            AddMenuItem(builder, 440, EventCallback.Factory.Create<MouseEventArgs>(this, CtxCopySize), "copy", Loc["Grösse kopieren"]);
            // Directories get three extra items behind a second separator. This matches the 8
            // items and 2 separators that ShowContext assumes for directories, against 5 and 1 for
            // files.
            if (_ctxItem.IsDirectory)
            {
                builder.AddMarkupContent(448, "<div class=\"ctx-sep\"></div>");
                AddMenuItem(builder, 449, EventCallback.Factory.Create<MouseEventArgs>(this, CtxExpandAll), "expand", Loc["Alle aufklappen"]);
                AddMenuItem(builder, 458, EventCallback.Factory.Create<MouseEventArgs>(this, CtxCollapseAll), "collapse", Loc["Alle zuklappen"]);
                AddMenuItem(builder, 467, EventCallback.Factory.Create<MouseEventArgs>(this, CtxVizRoot), "grid", Loc["Als Treemap-Wurzel"]);
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Wraps the icon in a region so its inner sequence numbers 0–4 cannot collide with the
    /// caller's numbers. One sequence number from the caller then stands for the whole icon.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder builder, int sequence, string name, double size, double? stroke = null, string? style = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<Icon>(0);
        builder.AddComponentParameter(1, "Name", name);
        builder.AddComponentParameter(2, "Size", size);
        // Stroke and Style are left out entirely when not supplied, rather than passed as null.
        if (stroke is { } s) builder.AddComponentParameter(3, "Stroke", s);
        if (style != null) builder.AddComponentParameter(4, "Style", style);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Also wraps itself in a region, so every menu item takes only a single sequence number from
    /// the caller.
    /// </summary>
    private static void AddMenuItem(RenderTreeBuilder builder, int sequence, EventCallback<MouseEventArgs> onClick, string icon, string label)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", "ctx-item");
        builder.AddAttribute(2, "onclick", onClick);
        AddIcon(builder, 3, icon, 15);
        builder.AddContent(4, " ");
        builder.AddContent(5, label);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Loads the volumes, restores any finished scan and applies a launch path. It runs before the
    /// first render, so nothing here may call JavaScript.
    /// </summary>
    protected override void OnInitialized()
    {
        _volumes = Volumes.GetVolumes().ToList();
        _selVolId = _volumes.FirstOrDefault()?.Identifier;
        // Pre-fills the path with the first volume's identifier, so the scan button is usable
        // immediately.
        if (!string.IsNullOrEmpty(_selVolId)) _path = _selVolId!;

        // Ein bereits fertiger Scan überlebt das Zurückwechseln in diese Ansicht —
        // Resultat wiederherstellen statt neu zu scannen.
        if (Scan.Root != null)
        {
            _display = Scan.Root;
            _display.SortChildrenBySizeRecursive();
            _globalMax = ComputeGlobalMax(_display);
        }

        // Deep-Link: Pfad (+optional Min-MB) aus dem Programmstart übernehmen und
        // direkt scannen. Wird nur einmal gelesen.
        var launch = AppLaunch.InitialScanPath;
        // A launch path replaces the volume default and arms the auto-scan. The scan itself waits
        // for the first render.
        if (!string.IsNullOrEmpty(launch))
        {
            _path = launch;
            _autoScan = true;
        }
        // The launch minimum size is applied even when no launch path was given.
        if (AppLaunch.InitialMinMb is { } m) _minMb = m;
        // Both launch values are cleared so that re-creating this view later does not rescan or
        // override the user's input.
        AppLaunch.InitialScanPath = null;
        AppLaunch.InitialMinMb = null;
    }

    /// <summary>
    /// Everything here runs after the first render only, because JavaScript interop needs a
    /// rendered page.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender) return;
        // Tastenkürzel der Scan-/Ergebnisansicht. Erst nach dem ersten Render registrieren.
        _keyRef = DotNetObjectReference.Create(this);
        // Failures are swallowed. Without the handler the shortcuts are missing, but the view
        // still works.
        try { await JS.InvokeVoidAsync("cytezo.onKey", _keyRef, _keyToken); } catch { }

        if (_autoScan && !Scan.IsScanning && !string.IsNullOrWhiteSpace(_path))
        {
            // Cleared before awaiting, so a nested render cannot start the auto-scan a second
            // time.
            _autoScan = false;
            await StartScan();
        }
    }

    /// <summary>Dispatcher für die vom JS-Handler geschickten Tasten.</summary>
    [JSInvokable]
    public async Task OnGlobalKey(string key, bool ctrl)
    {
        // F5 / Strg+R: Scan (neu) starten (kein-Op während ein Scan schon läuft oder kein Pfad gewählt ist).
        if (key == "F5" || ((ctrl && key is "r" or "R")))
        {
            // StartScan renders on its own while polling, so this branch needs no extra
            // StateHasChanged.
            if (!Scan.IsScanning && !string.IsNullOrWhiteSpace(_path)) await StartScan();
            return;
        }
        // Strg+F: Suchfeld im Scan-/Ergebnis-Baum fokussieren.
        if (ctrl && key is "f" or "F")
        {
            // Focusing only makes sense while the tree and its search box exist.
            if (ShowTree) try { await JS.InvokeVoidAsync("cytezo.focus", ".tree-toolbar .search input"); } catch { }
            return;
        }
        // Esc: Overlay ≻ Dropdown ≻ Scan abbrechen ≻ Filter löschen.
        if (key == "Escape")
        {
            // Escape closes the innermost thing first: the context menu, then the dropdown, then
            // the running scan, then the filter. Only one of them is handled per key press.
            if (_ctxOpen) CloseCtx();
            else if (_selOpen) { _selOpen = false; }
            else if (Scan.IsScanning) { Cancel(); }
            else if (Filtering) ClearQuery();
            else return;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Unregisters the key handler before disposing the reference, so JavaScript does not keep
    /// calling a disposed object. Failures are ignored, for example when the page is already gone.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try { await JS.InvokeVoidAsync("cytezo.offKey", _keyToken); } catch { }
        _keyRef?.Dispose();
    }

    // --- Volume-Dropdown ---
    private void SelectVolume(string id)
    {
        // Choosing a volume replaces any typed path with the volume's identifier.
        _selVolId = id;
        _path = id;
        _selOpen = false;
    }

    // --- Ordnerwahl ---
    private void Browse()
    {
        // The folder picker starts at the typed path, or at the selected volume when the path is
        // blank.
        var start = string.IsNullOrWhiteSpace(_path) ? _selVolId : _path;
        var picked = DialogService.PickFolder(start);
        // A null or empty result, for example from a cancelled dialog, keeps the current path.
        if (!string.IsNullOrEmpty(picked)) _path = picked;
    }

    // --- Scan ---
    private async Task StartScan()
    {
        // Returns immediately for a blank path, which also covers auto-scan and keyboard starts.
        if (string.IsNullOrWhiteSpace(_path)) return;
        _selOpen = false;
        // Selection, expansion, filter and menu all refer to nodes of the previous result, so they
        // are reset before the new scan replaces _display.
        _selected = null;
        _vizRootPath = null;       // Viz-Re-Root gehört zum Scan-Kontext
        _expanded.Clear();
        _display = null;
        ClearQuery();
        CloseCtx();

        // The int is widened by the long factors. 50 MB becomes 52,428,800 bytes, 4,096 MB becomes
        // 4,294,967,296 without int overflow, and a negative entry becomes 0.
        long minBytes = Math.Max(0, _minMb) * 1024L * 1024L;
        var task = Scan.ScanAsync(_path, minBytes);
        // Polls instead of awaiting directly, so the display refreshes about four times per second
        // while the scan runs.
        while (!task.IsCompleted)
        {
            // Live-Snapshot des laufenden Scans für die Anzeige.
            var r = Scan.Progress?.RootItem;
            if (r != null)
            {
                // The expansion set, which includes the visualization-root line, is handed to the
                // snapshot call along with the root. The maximum and an active filter are then
                // recomputed for the new tree.
                _display = r.SnapshotForUI(BuildExpandSet(r.FullPath));
                _globalMax = ComputeGlobalMax(_display);
                if (Filtering) RecomputeFilter();
            }
            // Renders on every tick, even before a root exists, so the status line and counters
            // keep moving.
            StateHasChanged();
            await Task.Delay(250);
        }
        // Awaiting the finished task lets any exception from ScanAsync surface here.
        await task;
        // The final tree comes from Scan.Root rather than from the last snapshot, and is sorted by
        // size before being measured.
        _display = Scan.Root;
        _display?.SortChildrenBySizeRecursive();
        _globalMax = ComputeGlobalMax(_display);
        if (Filtering) RecomputeFilter();
        StateHasChanged();
    }

    /// <summary>
    /// Only signals the service. The polling loop in StartScan ends once the scan task completes.
    /// </summary>
    private void Cancel() => Scan.Cancel();

    // Alle Ordner der aktuellen Viz-Root-Linie beim Snapshot aufklappen — sonst rendert der Baum bis
    // unter die Viz-Root kollabiert, und die Root-Zeile bleibt verdeckt sobald sie unterhalb des
    // aufgeklappten Scan-Root-Pfads liegt (z. B. "Als Treemap-Wurzel" auf einen Unterordner).
    private HashSet<string> BuildExpandSet(string rootPath)
    {
        if (_vizRootPath == null) return _expanded;
        var set = new HashSet<string>(_expanded);
        for (var cur = _vizRootPath; !string.IsNullOrEmpty(cur); cur = Path.GetDirectoryName(cur))
        {
            set.Add(cur);
            // Compares case-insensitively, so the walk ends at the scan root even if its casing
            // differs from the stored path.
            if (string.Equals(cur, rootPath, StringComparison.OrdinalIgnoreCase)) break;
            var parent = Path.GetDirectoryName(cur);
            // Ends at a drive or share root, where Path.GetDirectoryName returns null or stops
            // changing.
            if (string.IsNullOrEmpty(parent) || string.Equals(parent, cur, StringComparison.Ordinal)) break;
        }
        return set;
    }

    // --- Baum ---
    private void ToggleExpand(string path)
    {
        // Changes whichever expansion set is currently on display.
        var set = Filtering ? _filterExpanded : _expanded;   // andere Ansicht, andere Sätze
        // Add returns false when the path is already present, and that case removes it, which
        // toggles the folder.
        if (!set.Add(path)) set.Remove(path);
    }

    // --- Suche (gefiltertes Baum-Snapshot) ---
    private void OnQueryInput(ChangeEventArgs e)
    {
        // A null value counts as an empty query.
        _query = e.Value?.ToString() ?? "";
        // Setting the old copy to null leaves nothing for RecomputeFilter to carry over, so a new
        // query starts fully expanded.
        _filtered = null;             // neuer Suchbegriff — alte Aufklappungen verwerfen
        RecomputeFilter();
    }

    private void OnSearchKey(KeyboardEventArgs e)
    {
        // Escape inside the search box clears only the filter.
        if (e.Key == "Escape") ClearQuery();
    }

    /// <summary>
    /// Resets the query, the copy, the count and the filter expansion together, so Filtering turns
    /// false and the manual tree returns.
    /// </summary>
    private void ClearQuery()
    {
        _query = "";
        _filtered = null;
        _matchCount = 0;
        _filterExpanded.Clear();
    }

    /// <summary>
    /// Notes which folders of the previous filtered copy were collapsed, rebuilds the copy
    /// (FilterNode expands every folder with kept children), then collapses the noted folders
    /// again. During a scan, each poll reruns the same query, so folders closed by hand stay
    /// closed.
    /// </summary>
    private void RecomputeFilter()
    {
        // Aufklappung ist je Suchbegriff neu; rechnet der laufende Scan denselben Begriff nach, bleiben von Hand zugeklappte Ordner zu
        var closed = new List<string>();
        void Walk(FSItem x) { if (x.Children.Count > 0 && !_filterExpanded.Contains(x.FullPath)) closed.Add(x.FullPath); foreach (var c in x.Children) Walk(c); }
        if (_filtered != null) Walk(_filtered);
        _filterExpanded.Clear();
        _matchCount = 0;
        // Without a query or a tree there is nothing to filter, and the copy is cleared.
        if (!Filtering || _display == null) { _filtered = null; return; }
        // The query is trimmed, so "  log " matches the same names as "log".
        _filtered = FilterNode(_display, _query.Trim(), isRoot: true);
        _filterExpanded.ExceptWith(closed);
    }

    /// <summary>Snapshot-Kopie nur der Teilbäume mit Treffern; Kinder stehen bei sortiertem
    /// _display (SortChildrenBySizeRecursive) bereits grösste-zuerst zur Verfügung.</summary>
    private FSItem? FilterNode(FSItem node, string q, bool isRoot = false)
    {
        // The root never counts as a match, is never counted and is never pruned, so the filtered
        // tree always has a root to render.
        bool match = !isRoot && node.Name.Contains(q, StringComparison.OrdinalIgnoreCase);
        if (match) _matchCount++;
        List<FSItem>? kids = null;
        foreach (var c in node.Children)
        {
            var fc = FilterNode(c, q);
            // The child list is created only when the first kept child appears. A null list then
            // means no descendant matched.
            if (fc != null) (kids ??= new()).Add(fc);
        }
        // A node is kept if it matches itself or has a kept descendant.
        if (!match && kids == null && !isRoot) return null;
        // A new node is built with copied fields and only the kept children, so filtering never
        // changes _display.
        var copy = new FSItem { Name = node.Name, FullPath = node.FullPath, IsDirectory = node.IsDirectory, SizeBytes = node.SizeBytes, ErrorCount = node.ErrorCount, State = node.State };
        if (kids != null) foreach (var k in kids) copy.Children.Add(k);
        // Every kept folder with kept children is expanded, so all matches are visible at once.
        if (node.IsDirectory && copy.Children.Count > 0) _filterExpanded.Add(node.FullPath);
        return copy;
    }

    // --- Visualisierung ---
    private void OnSelectNode(string path) => _selected = path;

    // --- Als Admin neu starten (Zugriff verweigert-Fix) ---
    private void RestartAsAdmin() => Elevation.RestartAsAdmin(_path, _minMb);

    /// <summary>
    /// Drilling stores only the path, which VizRoot resolves against later snapshots.
    /// </summary>
    private void DrillTo(FSItem node) => _vizRootPath = node.FullPath;

    private void CrumbClick(FSItem node, bool last)
    {
        // Clicking the current crumb does nothing.
        if (last) return;   // aktuell aktiver Crumb — kein Re-Root nötig
        // Clicking the first crumb resets the root to null, so the visualization follows _display
        // again instead of a fixed path.
        _vizRootPath = (_display != null && node.FullPath == _display.FullPath) ? null : node.FullPath;
    }

    // --- Rechtsklick-Kontextmenü ---
    private async Task ShowContext((FSItem Item, double X, double Y) e)
    {
        _ctxItem = e.Item;
        // Menü innerhalb des Viewports halten.
        double vw = 1200, vh = 800;
        try { var vp = await JS.InvokeAsync<double[]>("cytezo.viewport"); if (vp is { Length: >= 2 }) { vw = vp[0]; vh = vp[1]; } } catch { }
        int itemCount = e.Item.IsDirectory ? 8 : 5;   // öffnen/kopieren [+ aufklappen/zuklappen/Treemap-Wurzel]
        int dividerCount = e.Item.IsDirectory ? 2 : 1;
        // For a directory this gives 34 + 8*38 + 2*12 + 14 = 376 px, and for a file 34 + 5*38 + 12
        // + 14 = 250 px.
        double menuH = 34 + itemCount * 38 + dividerCount * 12 + 2 * 7;   // padding 7 top/bottom + title row
        // The menu is kept 244 px from the right edge and at least 6 px from the left. A click at
        // x=1100 in a 1200 px viewport is placed at x=956.
        _ctxX = Math.Max(6, Math.Min(e.X, vw - 244));
        // For a directory in an 800 px viewport, the top is capped at 800 - 376 - 8 = 416. A click
        // at y=600 therefore opens at 416, and a click at y=2 opens at 6.
        _ctxY = Math.Max(6, Math.Min(e.Y, vh - menuH - 8));
        _ctxOpen = true;
        // A render is requested explicitly because the state changed after an awaited JavaScript
        // call.
        StateHasChanged();
    }

    /// <summary>
    /// Clearing the item as well keeps the render check (_ctxOpen &amp;&amp; _ctxItem != null)
    /// consistent.
    /// </summary>
    private void CloseCtx()
    {
        _ctxOpen = false;
        _ctxItem = null;
    }

    private void CtxReveal()
    {
        // Every menu action closes the menu afterwards, whether or not it did anything.
        if (_ctxItem != null) FileManagerLauncher.Reveal(_ctxItem.FullPath);
        CloseCtx();
    }

    private void CtxOpen()
    {
        if (_ctxItem != null) FileManagerLauncher.Open(_ctxItem.FullPath);
        CloseCtx();
    }

    /// <summary>
    /// The menu closes even if copying fails, because the exception is swallowed.
    /// </summary>
    private async Task Copy(string text)
    {
        // Zwischenablage über einen eigenen JS-Helfer.
        try { await JS.InvokeVoidAsync("cytezo.copyText", text); } catch { }
        CloseCtx();
    }

    /// <summary>
    /// A missing item copies an empty string.
    /// </summary>
    private Task CtxCopyPath() => Copy(_ctxItem?.FullPath ?? "");
    private Task CtxCopyName() => Copy(_ctxItem?.Name ?? "");
    private Task CtxCopySize()
    {
        // Aktuellen Knoten aus der Anzeige nehmen, falls _ctxItem veraltet ist.
        var current = _ctxItem != null && _display != null ? (FindNode(_display, _ctxItem.FullPath) ?? _ctxItem) : _ctxItem;
        return Copy(SizeText.Format(current?.SizeBytes ?? 0));
    }

    /// <summary>Rekursiv alle Ordner unter _ctxItem aufklappen; bei rund 20k Knoten wird
    /// abgebrochen, damit die UI nicht einfriert.</summary>
    private void CtxExpandAll()
    {
        if (_ctxItem != null)
        {
            var node = (Scan.Root != null ? FindNode(Scan.Root, _ctxItem.FullPath) : null) ?? _ctxItem;
            var set = Filtering ? _filterExpanded : _expanded;
            int count = 0;
            void Walk(FSItem x)
            {
                // The walk stops descending once more than 20,000 folders have been added, so at
                // most 20,001 paths are added.
                if (count > 20000) return;
                // Files and empty folders are skipped, because only folders with children can be
                // expanded.
                if (x.IsDirectory && x.Children.Count > 0)
                {
                    set.Add(x.FullPath);
                    count++;
                    foreach (var c in x.Children) Walk(c);
                }
            }
            Walk(node);
        }
        CloseCtx();
    }

    /// <summary>
    /// Removes the item and all of its descendants, whatever their type, from the expansion set
    /// currently on display. It walks _ctxItem as it is.
    /// </summary>
    private void CtxCollapseAll()
    {
        var set = Filtering ? _filterExpanded : _expanded;
        void Walk(FSItem x) { set.Remove(x.FullPath); foreach (var c in x.Children) Walk(c); }
        if (_ctxItem != null) Walk(_ctxItem);
        CloseCtx();
    }

    private void CtxVizRoot()
    {
        // Also reopens the visualization pane, so the new root is visible even if the pane was
        // hidden.
        if (_ctxItem != null) { _vizRootPath = _ctxItem.FullPath; _vizOpen = true; }
        CloseCtx();
    }

    // --- Globales Maximum für Baumbalken und Viz-Skalierung — einmalig pro Snapshot statt
    // pro Zeile/Render. ---

    /// <summary>Grösstes Nicht-Wurzel-Element im gesamten Teilbaum, unabhängig davon,
    /// auf welcher Ebene es liegt.</summary>
    private static long ComputeGlobalMax(FSItem? root)
    {
        if (root == null) return 0;
        long m = 0;
        void Walk(FSItem n, bool isRoot) { if (!isRoot && n.SizeBytes > m) m = n.SizeBytes; foreach (var c in n.Children) Walk(c, false); }
        Walk(root, true);
        return m;
    }

    /// <summary>
    /// Depth-first search using exact, case-sensitive string equality. It returns the first node
    /// whose path matches, or null.
    /// </summary>
    private static FSItem? FindNode(FSItem node, string path)
    {
        if (node.FullPath == path) return node;
        foreach (var c in node.Children)
        {
            var f = FindNode(c, path);
            if (f != null) return f;
        }
        return null;
    }

    /// <summary>Pfad vom Ausgangsknoten bis zu dem Knoten mit FullPath = path (inklusiv).</summary>
    private static List<FSItem>? PathTo(FSItem node, string path, List<FSItem>? acc = null)
    {
        acc ??= new List<FSItem>();
        var cur = new List<FSItem>(acc) { node };
        if (node.FullPath == path) return cur;
        foreach (var c in node.Children)
        {
            var f = PathTo(c, path, cur);
            if (f != null) return f;
        }
        return null;
    }
}
