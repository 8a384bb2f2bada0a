/*
 * Renders a Blazor icon component as an inline SVG element built directly in the render tree. Name
 * picks a fixed set of shapes from Inner, which are inserted as raw markup. An unknown name yields
 * an empty svg that still carries its attributes. Size sets both width and height over a 24×24
 * viewBox, so the shapes scale to fit. Icons are drawn as outlines in currentColor, except
 * "spark", which is filled with no stroke.
 */
using CyteZo.App.Localization;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

using System.Globalization;

namespace CyteZo.App;

/// <summary>
/// Разметка иконки (однотонная линия 1.7px).
/// </summary>
public class Icon : ComponentBase {
  [Inject]
  private Localizer Loc { get; set; } = default!;

  /// <summary>
  /// Matching on Name is exact and case-sensitive. Name both selects the markup in Inner and
  /// decides the fill mode in BuildRenderTree.
  /// </summary>
  [Parameter]
  public string Name { get; set; } = "";

  /// <summary>
  /// Size scales the 24-unit viewBox. With the default of 18, width="18" and height="18", so each
  /// path coordinate is drawn at 0.75 of a unit.
  /// </summary>
  [Parameter]
  public double Size { get; set; } = 18;

  /// <summary>
  /// Stroke is in viewBox units, so it scales with Size: 1.7 at Size 18 draws about 1.275 px. It
  /// has no visible effect on "spark", whose stroke is set to none.
  /// </summary>
  [Parameter]
  public double Stroke { get; set; } = 1.7;

  [Parameter]
  public string? Class { get; set; }

  [Parameter]
  public string? Style { get; set; }

  protected override void BuildRenderTree(RenderTreeBuilder builder) {
    // Numbers are formatted with the invariant culture so 1.7 is written as "1.7". Under a culture
    // with a decimal comma it would become "1,7", which SVG cannot parse.
    var ci = CultureInfo.InvariantCulture;
    // "spark" is the only name drawn as a solid shape. This flag swaps the fill and stroke values
    // below.
    var filled = Name == "spark";
    // The sequence numbers 0 to 12 are fixed literals that Blazor uses to diff renders. They must
    // stay unique and unchanged between renders.
    builder.OpenElement(0, "svg");
    builder.AddAttribute(1, "width", Size.ToString(ci));
    builder.AddAttribute(2, "height", Size.ToString(ci));
    builder.AddAttribute(3, "viewBox", "0 0 24 24");
    builder.AddAttribute(4, "fill", filled ? "currentColor" : "none");
    builder.AddAttribute(5, "stroke", filled ? "none" : "currentColor");
    builder.AddAttribute(6, "stroke-width", Stroke.ToString(ci));
    builder.AddAttribute(7, "stroke-linecap", "round");
    builder.AddAttribute(8, "stroke-linejoin", "round");
    // Blazor leaves out a string attribute whose value is null, so a null Class or Style adds
    // nothing to the element.
    builder.AddAttribute(9, "class", Class);
    // Marks the icon as decorative so screen readers skip it.
    builder.AddAttribute(10, "aria-hidden", "true");
    builder.AddAttribute(11, "style", Style);
    // Casting to MarkupString inserts the path text as HTML. As a plain string, its angle brackets
    // would be encoded and shown as literal text.
    builder.AddContent(12, (MarkupString)Inner());
    builder.CloseElement();
  }

  /// <summary>
  /// Разметка путей внутри элемента svg.
  /// </summary>
  private string Inner() => Name switch {
    "chevron" => "<path d='M9 6l6 6-6 6'/>",
    "chevdown" => "<path d='M6 9l6 6 6-6'/>",
    "folder" => "<path d='M3 7a2 2 0 0 1 2-2h4l2 2h6a2 2 0 0 1 2 2v7a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2z'/>",
    "folder-open" => "<path d='M3 7a2 2 0 0 1 2-2h4l2 2h6a2 2 0 0 1 2 2H7a2 2 0 0 0-1.9 1.37L3 18z M3 18l2.1-7.6A2 2 0 0 1 7 9h13.5a1 1 0 0 1 .96 1.27L19.5 17a2 2 0 0 1-1.9 1.4H4.5'/>",
    "file" => "<path d='M6 3h7l5 5v13a1 1 0 0 1-1 1H6a1 1 0 0 1-1-1V4a1 1 0 0 1 1-1z'/><path d='M13 3v5h5'/>",
    "radar" => "<circle cx='12' cy='12' r='9'/><circle cx='12' cy='12' r='4.5'/><path d='M12 12L19 7'/>",
    "settings" => "<circle cx='12' cy='12' r='3'/><path d='M19.4 13.5a1.7 1.7 0 0 0 .34 1.87l.06.06a2 2 0 1 1-2.83 2.83l-.06-.06a1.7 1.7 0 0 0-1.87-.34 1.7 1.7 0 0 0-1.03 1.56V21a2 2 0 0 1-4 0v-.09a1.7 1.7 0 0 0-1.11-1.56 1.7 1.7 0 0 0-1.87.34l-.06.06a2 2 0 1 1-2.83-2.83l.06-.06a1.7 1.7 0 0 0 .34-1.87 1.7 1.7 0 0 0-1.56-1.03H3a2 2 0 0 1 0-4h.09a1.7 1.7 0 0 0 1.56-1.11 1.7 1.7 0 0 0-.34-1.87l-.06-.06a2 2 0 1 1 2.83-2.83l.06.06a1.7 1.7 0 0 0 1.87.34H9a1.7 1.7 0 0 0 1-1.56V3a2 2 0 0 1 4 0v.09a1.7 1.7 0 0 0 1 1.56 1.7 1.7 0 0 0 1.87-.34l.06-.06a2 2 0 1 1 2.83 2.83l-.06.06a1.7 1.7 0 0 0-.34 1.87V9a1.7 1.7 0 0 0 1.56 1H21a2 2 0 0 1 0 4h-.09a1.7 1.7 0 0 0-1.51 1z'/>",
    "external" => "<path d='M14 4h6v6'/><path d='M20 4l-9 9'/><path d='M19 14v5a1 1 0 0 1-1 1H6a1 1 0 0 1-1-1V7a1 1 0 0 1 1-1h5'/>",
    "check" => "<path d='M5 12.5l4.5 4.5L19 6.5'/>",
    "x" => "<path d='M6 6l12 12M18 6L6 18'/>",
    "sun" => "<circle cx='12' cy='12' r='4.2'/><path d='M12 2v2.5M12 19.5V22M4.9 4.9l1.8 1.8M17.3 17.3l1.8 1.8M2 12h2.5M19.5 12H22M4.9 19.1l1.8-1.8M17.3 6.7l1.8-1.8'/>",
    "moon" => "<path d='M20 13.2A8 8 0 1 1 10.8 4a6.3 6.3 0 0 0 9.2 9.2z'/>",
    "harddrive" => "<path d='M3 13l2.5-7A2 2 0 0 1 7.4 5h9.2a2 2 0 0 1 1.9 1.4L21 13v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2z'/><path d='M3 13h18'/><circle cx='7.5' cy='16' r='1'/>",
    "grid" => "<rect x='3' y='3' width='8' height='11' rx='1.4'/><rect x='13' y='3' width='8' height='6' rx='1.4'/><rect x='13' y='11' width='8' height='10' rx='1.4'/><rect x='3' y='16' width='8' height='5' rx='1.4'/>",
    "list" => "<path d='M8 6h13M8 12h13M8 18h13'/><path d='M3.5 6h.01M3.5 12h.01M3.5 18h.01'/>",
    "lock" => "<rect x='4.5' y='10.5' width='15' height='10' rx='2'/><path d='M8 10.5V7.5a4 4 0 0 1 8 0v3'/>",
    "shield" => "<path d='M12 3l7 2.6v5.2c0 4.4-3 7.6-7 9.2-4-1.6-7-4.8-7-9.2V5.6z'/>",
    "arrow-right" => "<path d='M5 12h14M13 6l6 6-6 6'/>",
    "info" => "<circle cx='12' cy='12' r='9'/><path d='M12 11v5M12 8h.01'/>",
    "sync" => "<path d='M4 9a8 8 0 0 1 13.7-3.3L20 8'/><path d='M20 4v4h-4'/><path d='M20 15a8 8 0 0 1-13.7 3.3L4 16'/><path d='M4 20v-4h4'/>",
    "spark" => "<path d='M12 2l1.8 6.5L20 10l-6.2 1.5L12 18l-1.8-6.5L4 10l6.2-1.5z'/>",
    "copy" => "<rect x='9' y='9' width='11' height='11' rx='2'/><path d='M5 15V5a2 2 0 0 1 2-2h8'/>",
    "expand" => "<path d='M8 9l4-4 4 4'/><path d='M8 15l4 4 4-4'/>",
    "collapse" => "<path d='M8 5l4 4 4-4'/><path d='M8 19l4-4 4 4'/>",
    "eye-off" => "<path d='M10.6 5.1A9 9 0 0 1 21 12a18 18 0 0 1-2.16 3.19M6.7 6.71A18 18 0 0 0 3 12a9 9 0 0 0 12.29 5.3'/><path d='M9.9 9.9a3 3 0 0 0 4.2 4.2'/><path d='M3 3l18 18'/>",
    "panel" => "<rect x='3' y='4' width='18' height='16' rx='2'/><path d='M14 4v16'/>",
    "trash" => "<path d='M4 7h16M9 7V5a1 1 0 0 1 1-1h4a1 1 0 0 1 1 1v2M6 7l1 13a1 1 0 0 0 1 1h8a1 1 0 0 0 1-1l1-13'/>",
    "search" => "<circle cx='11' cy='11' r='7'/><path d='M21 21l-4.3-4.3'/>",
    "network" => "<rect x='3.5' y='4' width='17' height='7' rx='2'/><rect x='3.5' y='13' width='17' height='7' rx='2'/><path d='M7 7.5h.01M7 16.5h.01M11.5 7.5h5M11.5 16.5h5'/>",
    "sunburst" => "<circle cx='12' cy='12' r='9'/><circle cx='12' cy='12' r='3.4'/><path d='M12 3v5.6M19.8 13.5l-5.3-1.7M8.5 18.6l1.6-5.1'/>",
    _ => "",
  };
}
