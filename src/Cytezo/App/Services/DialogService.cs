/*
 * The window's folder picker. The host that owns the window hands its native dialog in through
 * Picker at start (Program: the Photino window); without one, PickFolder answers null and the path
 * stays as typed. A failing dialog also answers null, so Browse never throws.
 */
namespace CyteZo.App.Services;

public static class DialogService
{
    /// <summary>Shows the native folder dialog opened at the given folder; null when cancelled.</summary>
    public static Func<string?, string?>? Picker { get; set; }

    public static string? PickFolder(string? start)
    {
        try
        {
            return Picker?.Invoke(start);
        }
        catch
        {
            return null;
        }
    }
}
