using System.Globalization;
using CyteZo.App.Localization;
using CyteZo.Core.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace CyteZo.App;

/// <summary>
/// Eine Zeile des Ergebnisbaums (Name, Anteil, Grösse) und, wenn aufgeklappt, ihre Kinder.
/// Klick wählt aus, der Pfeil klappt auf/zu, Rechtsklick öffnet das Kontextmenü.
/// </summary>
public class TreeNode : ComponentBase
{
    [Inject] private Localizer Loc { get; set; } = null!;

    [Parameter] public FSItem Item { get; set; } = null!;
    [Parameter] public int Depth { get; set; }
    [Parameter] public long ParentSize { get; set; }
    [Parameter] public long GlobalMax { get; set; }
    [Parameter] public HashSet<string> Expanded { get; set; } = new();
    [Parameter] public string? Selected { get; set; }
    [Parameter] public EventCallback<string> OnToggle { get; set; }
    [Parameter] public EventCallback<string> OnSelect { get; set; }
    [Parameter] public EventCallback<(FSItem, double, double)> OnContext { get; set; }
    [Parameter] public string? Query { get; set; }

    private bool IsOpen => Item.IsDirectory && Expanded.Contains(Item.FullPath);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var ci = CultureInfo.InvariantCulture;
        double share = ParentSize > 0 ? (double)Item.SizeBytes / ParentSize : 0;
        double bar = GlobalMax > 0 ? Math.Min(1, (double)Item.SizeBytes / GlobalMax) : 0;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tree-row" + (Selected == Item.FullPath ? " sel" : "") + (Item.IsDirectory ? " dir" : ""));
        builder.AddAttribute(2, "title", Item.FullPath);
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnSelect.InvokeAsync(Item.FullPath)));
        builder.AddAttribute(4, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, Toggle));
        builder.AddAttribute(5, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, Context));
        builder.AddEventPreventDefaultAttribute(6, "oncontextmenu", true);

        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "tn-name");
        builder.AddAttribute(9, "style", $"padding-left:{(Depth * 18).ToString(ci)}px");
        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "chev" + (IsOpen ? " open" : "") + (Item.IsDirectory ? "" : " none"));
        if (Item.IsDirectory)
        {
            builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Toggle));
            builder.AddEventStopPropagationAttribute(13, "onclick", true);
            AddIcon(builder, 14, "chevron", 14, null);
        }
        builder.CloseElement();
        AddIcon(builder, 20, Item.IsDirectory ? (IsOpen ? "folder-open" : "folder") : "file", 16, Item.IsDirectory ? "color:var(--accent)" : "color:var(--muted)");
        builder.OpenElement(26, "span");
        builder.AddAttribute(27, "class", "tn-label");
        AddHighlighted(builder, 28, Item.Name, Query);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(30, "span");
        builder.AddAttribute(31, "class", "tn-share");
        builder.OpenElement(32, "span");
        builder.AddAttribute(33, "class", "bar");
        builder.OpenElement(34, "i");
        builder.AddAttribute(35, "style", $"width:{(bar * 100).ToString("0.#", ci)}%;background:{Heat.Color(Heat.T(Item.SizeBytes, GlobalMax), 1)}");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(36, "span");
        builder.AddAttribute(37, "class", "pct");
        builder.AddContent(38, (share * 100).ToString("0.0", CultureInfo.CurrentCulture) + " %");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(40, "span");
        builder.AddAttribute(41, "class", "tn-size th-r");
        builder.AddContent(42, SizeText.Format(Item.SizeBytes));
        builder.CloseElement();

        builder.OpenElement(44, "span");
        builder.AddAttribute(45, "class", "tn-flag");
        if (Item.ErrorCount > 0)
        {
            builder.AddAttribute(46, "title", Loc["Ordner ohne Zugriffsberechtigung"]);
            AddIcon(builder, 47, "lock", 13, "color:var(--danger)");
        }
        builder.CloseElement();
        builder.CloseElement();

        if (IsOpen)
        {
            foreach (var c in Item.Children)
            {
                builder.OpenComponent<TreeNode>(60);
                builder.SetKey(c.FullPath);
                builder.AddComponentParameter(61, "Item", c);
                builder.AddComponentParameter(62, "Depth", Depth + 1);
                builder.AddComponentParameter(63, "ParentSize", Item.SizeBytes);
                builder.AddComponentParameter(64, "GlobalMax", GlobalMax);
                builder.AddComponentParameter(65, "Expanded", Expanded);
                builder.AddComponentParameter(66, "Selected", Selected);
                builder.AddComponentParameter(67, "OnToggle", OnToggle);
                builder.AddComponentParameter(68, "OnSelect", OnSelect);
                builder.AddComponentParameter(69, "OnContext", OnContext);
                builder.AddComponentParameter(70, "Query", Query);
                builder.CloseComponent();
            }
        }
    }

    private Task Toggle() => Item.IsDirectory ? OnToggle.InvokeAsync(Item.FullPath) : Task.CompletedTask;

    private Task Context(MouseEventArgs e) => OnContext.InvokeAsync((Item, e.ClientX, e.ClientY));

    // Treffer des Filters im Namen hervorheben.
    private static void AddHighlighted(RenderTreeBuilder builder, int sequence, string text, string? query)
    {
        builder.OpenRegion(sequence);
        string q = query?.Trim() ?? "";
        int pos = 0;
        while (q.Length > 0 && pos < text.Length)
        {
            int hit = text.IndexOf(q, pos, StringComparison.OrdinalIgnoreCase);
            if (hit < 0) break;
            builder.AddContent(0, text[pos..hit]);
            builder.OpenElement(1, "mark");
            builder.AddContent(2, text.Substring(hit, q.Length));
            builder.CloseElement();
            pos = hit + q.Length;
        }
        builder.AddContent(3, text[pos..]);
        builder.CloseRegion();
    }

    private static void AddIcon(RenderTreeBuilder builder, int sequence, string name, double size, string? style)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<Icon>(0);
        builder.AddComponentParameter(1, "Name", name);
        builder.AddComponentParameter(2, "Size", size);
        if (style != null) builder.AddComponentParameter(3, "Style", style);
        builder.CloseComponent();
        builder.CloseRegion();
    }
}
