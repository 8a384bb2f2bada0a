using CyteZo.App.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace CyteZo.App;

/// <summary>
/// Wurzelkomponente des Fensters: zeigt ScanView oder SettingsView, wie deren OnNavigate es
/// verlangt, und hält das Design (hell/dunkel).
/// </summary>
public class AppShell : ComponentBase, IDisposable
{
    [Inject] private Localizer Loc { get; set; } = null!;

    private string _view = "scan";
    private bool _dark;

    protected override void OnInitialized() => Loc.Changed += OnCultureChanged;

    private void OnCultureChanged() => _ = InvokeAsync(StateHasChanged);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app " + (_dark ? "dark" : "light"));
        var navigate = EventCallback.Factory.Create<string>(this, Navigate);
        if (_view == "settings")
        {
            builder.OpenComponent<SettingsView>(2);
            builder.AddComponentParameter(3, "Dark", _dark);
            builder.AddComponentParameter(4, "OnToggleTheme", EventCallback.Factory.Create(this, ToggleTheme));
            builder.AddComponentParameter(5, "OnNavigate", navigate);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<ScanView>(6);
            builder.AddComponentParameter(7, "OnNavigate", navigate);
            builder.CloseComponent();
        }
        builder.CloseElement();
    }

    private void Navigate(string view) => _view = view;

    private void ToggleTheme() => _dark = !_dark;

    public void Dispose() => Loc.Changed -= OnCultureChanged;
}
