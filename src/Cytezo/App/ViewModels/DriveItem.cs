using System.Windows.Media;

namespace Cytezo.App.ViewModels;

/// <summary>One drive of the drive menu.</summary>
public sealed class DriveItem
{
    public string Root { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Detail { get; init; } = string.Empty;
    public double UsedFraction { get; init; }
    public ImageSource? Icon { get; init; }
}
