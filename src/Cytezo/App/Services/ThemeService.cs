using System.Collections;
using System.Windows;

namespace Cytezo.App.Services;

/// <summary>One entry of the theme menu: its id (as saved in settings.json), name and swatch colour.</summary>
public sealed record ThemeInfo(string Id, string Name, string Swatch);

/// <summary>
/// Switches the colour theme. Each theme is a keyed dictionary "Theme.{Id}" in App.xaml; applying one
/// copies its brushes over the application's, so every DynamicResource follows at once.
/// </summary>
public sealed class ThemeService
{
    public static IReadOnlyList<ThemeInfo> All { get; } = new[]
    {
        new ThemeInfo("light", "Sáng", "#2563EB"),
        new ThemeInfo("dark", "Tối", "#111827"),
    };

    public string Current { get; private set; } = All[0].Id;

    public event EventHandler? Changed;

    /// <summary>Applies the theme <paramref name="id"/>; an unknown or missing id gets the first theme.</summary>
    public void Apply(string? id)
    {
        var theme = All.FirstOrDefault(t => t.Id == id) ?? All[0];
        if (Application.Current is { } app && app.Resources["Theme." + theme.Id] is ResourceDictionary brushes)
        {
            foreach (DictionaryEntry entry in brushes)
                app.Resources[entry.Key] = entry.Value;
        }
        Current = theme.Id;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
