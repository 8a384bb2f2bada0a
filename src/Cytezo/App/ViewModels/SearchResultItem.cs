using System.Windows.Media;
using Cytezo.Core.Models;

namespace Cytezo.App.ViewModels;

/// <summary>One row of the search / largest-files list; <see cref="Node"/> is what Reveal finds in the tree.</summary>
public sealed class SearchResultItem
{
    public SearchResultItem(FileSystemNode node, string location, string type, ImageSource? icon)
    {
        Node = node;
        Location = location;
        Type = type;
        Icon = icon;
    }

    public FileSystemNode Node { get; }
    public string Name => Node.Name;
    public string SizeText => TreeNodeViewModel.FormatSize(Node.SizeBytes);
    public string Location { get; }
    public string Type { get; }
    public ImageSource? Icon { get; }
}
