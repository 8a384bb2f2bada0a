using System.Windows;
using System.Windows.Media;

namespace Cytezo.App.Controls;

// The tree walks TreeGrid's handlers use.
public partial class TreeGrid
{
  /// <summary>The shallowest visual descendant of <paramref name="root"/> that is a <typeparamref name="T"/>.</summary>
  static T? Find<T>(DependencyObject root) where T : DependencyObject
  {
    var queue = new Queue<DependencyObject>();
    queue.Enqueue(root);
    while (queue.Count > 0)
    {
      DependencyObject d = queue.Dequeue();
      for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
      {
        DependencyObject child = VisualTreeHelper.GetChild(d, i);
        if (child is T found) return found;
        queue.Enqueue(child);
      }
    }
    return null;
  }

  /// <summary><paramref name="d"/> itself or its nearest parent that is a <typeparamref name="T"/>;
  /// text elements (not visuals) climb through their logical parent.</summary>
  static T? FindAncestor<T>(DependencyObject? d) where T : DependencyObject
  {
    for (; d is not null; d = GetParent(d))
      if (d is T found) return found;
    return null;
  }
}
