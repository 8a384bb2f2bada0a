using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Cytezo.App.ViewModels;

namespace Cytezo.App.Controls;

/// <summary>
/// TreeView-based tree/grid: a column header above the tree follows the
/// tree's horizontal scroll offset; per-item rendering (bar, icons, colors)
/// is the row <see cref="DataTemplate"/> in MainWindow.xaml. Horizontal
/// scrolling pans both header and rows together; vertical scrolling belongs
/// to the tree. Columns are resizable through grips on the header.
/// </summary>
public partial class TreeGrid : System.Windows.Controls.UserControl
{
  ScrollViewer? _scroll;
  bool _panning, _bringing;
  Point? _press;
  double _startOffset;
  MainViewModel? _vm;
  bool _selectionByMouse;

  bool _lassoing, _middlePan;
  Point _lassoStart, _lastMouse;
  readonly HashSet<TreeNodeViewModel> _lassoHits = new();
  IReadOnlyCollection<TreeNodeViewModel>? _lassoBase;
  System.Windows.Threading.DispatcherTimer? _autoScroll;

  /// <summary>Raised when the column layout changes (resize end, reset).</summary>
  public event EventHandler? ColumnsChanged;

  public TreeGrid()
  {
    InitializeComponent();
    Loaded += (_, _) =>
    {
      _scroll = Find<ScrollViewer>(Tree);
      if (_scroll is not null)
      {
        _scroll.ScrollChanged += (_, e) => HeaderTranslate.X = -e.HorizontalOffset;
        HeaderTranslate.X = -_scroll.HorizontalOffset;
      }
    };
    DataContextChanged += (_, e) =>
    {
      if (_vm is not null) _vm.RevealRequested -= Reveal;
      _vm = e.NewValue as MainViewModel;
      if (_vm is not null) _vm.RevealRequested += Reveal;
    };
  }

  // Keeping a multi-selection: with more than one node selected, a right
  // click on a selected node must not collapse the selection back to the
  // single right-clicked node, otherwise the context menu acts on just that
  // node (e.g. Delete only removes it). With a single selected node this is
  // the classic behavior: the right-clicked node becomes the selection.
  void Tree_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
  {
    if (e.OriginalSource is not DependencyObject origin) return;
    TreeViewItem? tvi = FindAncestor<TreeViewItem>(origin);
    if (tvi is null) return;

    if (tvi.DataContext is TreeNodeViewModel node && node.IsMultiSelected
        && _vm is { HasMultiSelection: true })
    {
      _selectionByMouse = true;
      try { tvi.IsSelected = true; tvi.Focus(); }
      finally { _selectionByMouse = false; }
      return; // keep every selected node: the menu addresses all of them
    }
    tvi.IsSelected = true;
    tvi.Focus();
  }

  // The menu belongs to a node row: don't open one on empty surface.
  void Tree_ContextMenuOpening(object sender, ContextMenuEventArgs e)
  {
    if (FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject) is null)
      e.Handled = true;
  }

  // Mirrors the TreeView selection into the view model. Selections not made
  // by the mouse handlers (keyboard navigation) go through the normal
  // selection commands so the multi-selection gets cleared.
  void Tree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
  {
    if (DataContext is not MainViewModel vm) return;

    // Clear the previous row on every change so no stale row remains
    // highlighted.
    if (e.OldValue is TreeNodeViewModel previous
        && !ReferenceEquals(e.OldValue, e.NewValue))
      previous.IsSelected = false;

    if (e.NewValue is not TreeNodeViewModel node) return;

    node.IsSelected = true; // robust even if the binding lags one cycle
    if (vm.IsFocusing) return;
    if (_selectionByMouse)
    {
      vm.FocusNode(node);
    }
    else if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
    {
      vm.SelectRange(node, (Keyboard.Modifiers & ModifierKeys.Control) != 0);
    }
    else
    {
      vm.SelectOnly(node);
    }
  }

  // Double-clicking a file row opens it.
  void Item_MouseDoubleClick(object sender, MouseButtonEventArgs e)
  {
    if (sender is not TreeViewItem item || e.ChangedButton != MouseButton.Left) return;
    // The double click belongs to this line only when the click reached it
    // directly; a click on nested children (another row or the expander toggle)
    // belongs to those.
    if (e.OriginalSource is not DependencyObject origin) return;
    if (!ReferenceEquals(FindAncestor<TreeViewItem>(origin), item)) return;
    if (FindAncestor<System.Windows.Controls.Primitives.ButtonBase>(origin) is not null) return;
    if (item.DataContext is TreeNodeViewModel node && !node.Model.IsDirectory)
    {
      if (DataContext is MainViewModel vm)
      {
        vm.OpenNode(node);
        e.Handled = true; // nothing will take the double click further down
      }
    }
  }

  // Bring a row into view vertically only, keeping the current horizontal
  // offset.
  void Tree_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
  {
    _scroll ??= Find<ScrollViewer>(Tree);
    if (_bringing || _scroll is null) return;
    // Only node lines are handled here.
    if (e.TargetObject is not TreeViewItem item) return;
    // The highlight lives in the item's PART_Header element, so the viewer
    // has to work on that element rather than the whole item.
    if (item.Template?.FindName("PART_Header", item) is not FrameworkElement header
        || !header.IsVisible) return;
    e.Handled = true;
    try
    {
      Point p = header.TranslatePoint(new Point(0, 0), _scroll);
      _bringing = true;
      header.BringIntoView(new Rect(-p.X, 0, Math.Max(1, _scroll.ViewportWidth),
                                   Math.Max(1, header.ActualHeight)));
    }
    catch (InvalidOperationException)
    {
      // The header is not connected to the scroll viewer: nothing to bring
      // into view.
    }
    finally { _bringing = false; }
  }

  void Reveal(TreeNodeViewModel target)
  {
    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
    {
      var chain = new List<TreeNodeViewModel>();
      for (TreeNodeViewModel? n = target; n is not null; n = n.Parent)
        chain.Insert(0, n);

      ItemsControl parent = Tree;
      TreeViewItem? container = null;
      foreach (TreeNodeViewModel node in chain)
      {
        container = GetContainer(parent, node);
        if (container is null) return; // not reachable with the current filter
        if (!ReferenceEquals(node, target))
        {
          if (!container.IsExpanded) container.IsExpanded = true; // lazy on expand
          container.ApplyTemplate();
          container.UpdateLayout();
        }
        parent = container;
      }
      if (container is null) return; // empty chain: nothing to reveal
      container.BringIntoView();
      container.Focus();
    });
  }

  // The container may be virtualised away when the parent isn't realised:
  // realise it and ask the panel directly for the item.
  static TreeViewItem? GetContainer(ItemsControl parent, object data)
  {
    if (parent.ItemContainerGenerator.ContainerFromItem(data) is TreeViewItem c) return c;
    int index = parent.Items.IndexOf(data);
    if (index < 0) return null;
    parent.ApplyTemplate();
    ItemsPresenter? presenter = Find<ItemsPresenter>(parent);
    if (presenter is null) { parent.UpdateLayout(); presenter = Find<ItemsPresenter>(parent); }
    if (presenter is null) return null;
    presenter.ApplyTemplate();
    if (VisualTreeHelper.GetChildrenCount(presenter) == 0) parent.UpdateLayout();
    if (VisualTreeHelper.GetChildrenCount(presenter) > 0
        && VisualTreeHelper.GetChild(presenter, 0) is VirtualizingStackPanel panel)
      panel.BringIndexIntoViewPublic(index);
    else
      parent.UpdateLayout();
    return parent.ItemContainerGenerator.ContainerFromIndex(index) as TreeViewItem;
  }

  // The mouse wheel scrolls vertically; with Shift held it scrolls
  // horizontally.
  void Tree_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
  {
    _scroll ??= Find<ScrollViewer>(Tree);
    if (_scroll is null) return;
    if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
      _scroll.ScrollToHorizontalOffset(_scroll.HorizontalOffset - e.Delta);
    else
      _scroll.ScrollToVerticalOffset(_scroll.VerticalOffset - e.Delta * 0.7);
    e.Handled = true; // the scroll viewer must not scroll a second time
  }

  // Drag empty canvas to scroll horizontally; a plain click still selects.
  void Tree_PreviewMouseLeftButtonDown(object s, MouseButtonEventArgs e)
  {
    _press = null;
    if (e.OriginalSource is not DependencyObject origin || IsInteractive(origin)) return;
    _scroll ??= Find<ScrollViewer>(Tree);
    if (_scroll is null) return;

    // Ctrl toggles the clicked node, Shift selects a range from the anchor;
    // with Ctrl held a following lasso adds to the current selection.
    TreeViewItem? clicked = FindAncestor<TreeViewItem>(origin);
    TreeNodeViewModel? node = clicked?.DataContext as TreeNodeViewModel;
    ModifierKeys mods = Keyboard.Modifiers;
    bool lassoMod = (mods & (ModifierKeys.Control | ModifierKeys.Shift)) != 0;
    if (node is not null && _vm is not null && clicked is not null)
    {
      if (lassoMod)
      {
        // Shift (Ctrl+Shift) runs a range between the anchor and the node
        // and Ctrl alone toggles the node. The click is handled here, so the
        // TreeView does not replace the selection with the clicked row.
        if ((mods & ModifierKeys.Shift) != 0) _vm.SelectRange(node, (mods & ModifierKeys.Control) != 0);
        else _vm.ToggleSelection(node);
        if ((mods & ModifierKeys.Shift) != 0 || node.IsMultiSelected)
        {
          _selectionByMouse = true;
          try { clicked.Focus(); }
          finally { _selectionByMouse = false; }
        }
        e.Handled = true;
        if ((mods & ModifierKeys.Shift) != 0) return;
      }
      else if (e.ClickCount == 1)
      {
        _vm.SelectOnly(node);
      }
    }

    _press = e.GetPosition(this); // pan gesture measured from the UserControl
    _startOffset = _scroll.HorizontalOffset;
    _lassoBase = (mods & ModifierKeys.Control) != 0 ? _vm?.SnapshotSelection() : null;
  }

  // Middle-button drag pans the tree horizontally.
  void Tree_PreviewMouseDown(object s, MouseButtonEventArgs e)
  {
    if (e.ChangedButton != MouseButton.Middle) return;
    _scroll ??= Find<ScrollViewer>(Tree);
    if (_scroll is null) return;
    _press = e.GetPosition(this);
    _startOffset = _scroll.HorizontalOffset;
    _middlePan = true;
    _panning = true;
    Tree.CaptureMouse();
    Mouse.OverrideCursor = Cursors.ScrollWE;
    e.Handled = true;
  }

  void Tree_PreviewMouseUp(object s, MouseButtonEventArgs e)
  {
    if (e.ChangedButton != MouseButton.Middle || !_middlePan) return;
    e.Handled = true; // don't pass to the TreeView
    EndDrag();
  }

  void Tree_PreviewMouseMove(object s, MouseEventArgs e)
  {
    if (_press is not { } press || _scroll is null) return;
    if ((_middlePan ? e.MiddleButton : e.LeftButton) != MouseButtonState.Pressed)
    {
      EndDrag();
      return;
    }
    Point now = e.GetPosition(this);
    double dx = now.X - press.X;
    double dy = now.Y - press.Y;
    if (!_panning && !_lassoing)
    {
      double threshold = SystemParameters.MinimumHorizontalDragDistance * 2;
      if (Math.Abs(dx) < threshold && Math.Abs(dy) < threshold) return;
      if (Math.Abs(dx) > Math.Abs(dy) * 1.5)
      {
        _panning = true;
        Tree.CaptureMouse();
        Mouse.OverrideCursor = Cursors.ScrollWE;
      }
      else
      {
        StartLasso(press);
      }
    }
    if (_panning)
      _scroll.ScrollToHorizontalOffset(Math.Max(0, _startOffset - dx));
    else
      UpdateLasso(e.GetPosition(Tree));
    e.Handled = true;
  }

  void Tree_PreviewMouseLeftButtonUp(object s, MouseButtonEventArgs e)
  {
    if (_panning || _lassoing) e.Handled = true; // don't also move the selection
    EndDrag();
  }

  void Tree_LostMouseCapture(object s, MouseEventArgs e)
  {
    if (_panning || _lassoing) EndDrag();
    _press = null;
  }

  void StartLasso(Point startInThis)
  {
    if (_scroll is null || _vm is null) return;
    Point p = TranslatePoint(startInThis, Tree); // viewport coordinates
    _lassoStart = new Point(p.X, p.Y + _scroll.VerticalOffset); // content coordinates
    _lassoHits.Clear();
    _lassoing = true;
    Tree.CaptureMouse();
    Lasso.Visibility = Visibility.Visible;
    _autoScroll ??= new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Input)
    { Interval = TimeSpan.FromMilliseconds(40) };
    _autoScroll.Tick -= AutoScroll_Tick;
    _autoScroll.Tick += AutoScroll_Tick;
    _autoScroll.Start();
  }

  void AutoScroll_Tick(object? sender, EventArgs e)
  {
    if (!_lassoing || _scroll is null) return;
    double delta = _lastMouse.Y < 28 ? -22 : _lastMouse.Y > Tree.ActualHeight - 28 ? 22 : 0;
    if (delta == 0) return;
    _scroll.ScrollToVerticalOffset(_scroll.VerticalOffset + delta);
    Tree.UpdateLayout();
    UpdateLasso(_lastMouse);
  }

  void UpdateLasso(Point current)
  {
    if (_scroll is null || _vm is null) return;
    _lastMouse = current;
    double off = _scroll.VerticalOffset;
    // Selection rectangle in content coordinates and its on-screen box.
    double top = Math.Min(_lassoStart.Y, current.Y + off);
    double bottom = Math.Max(_lassoStart.Y, current.Y + off);
    double left = Math.Min(_lassoStart.X, current.X);
    double right = Math.Max(_lassoStart.X, current.X);
    Canvas.SetLeft(Lasso, left);
    Canvas.SetTop(Lasso, top - off);
    Lasso.Width = Math.Max(1, right - left);
    Lasso.Height = Math.Max(1, bottom - top);

    foreach (TreeViewItem item in RealizedItems(Tree))
    {
      if (item.DataContext is not TreeNodeViewModel node) continue;
      // Only the grid line itself is a selection target, never the children.
      if (item.Template?.FindName("PART_Header", item) is not FrameworkElement header || !header.IsVisible) continue;
      double y = header.TranslatePoint(new Point(0, 0), Tree).Y + off;
      if (y + header.ActualHeight > top && y < bottom) _lassoHits.Add(node);
      else _lassoHits.Remove(node);
    }
    _vm.SetLassoSelection(_lassoHits, _lassoBase);
  }

  static IEnumerable<TreeViewItem> RealizedItems(DependencyObject root)
  {
    for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
    {
      DependencyObject child = VisualTreeHelper.GetChild(root, i);
      if (child is TreeViewItem tvi)
      {
        yield return tvi;
        // Children of a collapsed node may stay realised but are hidden:
        // keep them out of the lasso hits.
        if (!tvi.IsExpanded) continue;
      }
      foreach (TreeViewItem descendant in RealizedItems(child)) yield return descendant;
    }
  }

  void EndDrag()
  {
    _press = null;
    bool selecting = _lassoing;
    _lassoing = false;
    _middlePan = false;
    _autoScroll?.Stop();
    Lasso.Visibility = Visibility.Collapsed;
    if (_panning)
    {
      _panning = false;
      Mouse.OverrideCursor = null;
    }
    if (Tree.IsMouseCaptured) Tree.ReleaseMouseCapture();
    if (selecting && _vm?.SelectedNode is not null)
    {
      // Give keyboard focus back to the tree after a lasso selection.
      Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input,
                             new Action(() => Tree.Focus()));
    }
  }

  // Column resizing: each grip's Tag holds the index of the column it sizes.
  void Grip_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
  {
    if (sender is not System.Windows.Controls.Primitives.Thumb { Tag: { } tag }) return;
    if (!int.TryParse(tag.ToString(), out int column)) return;
    var layout = ColumnLayout.Current;
    layout.SetWidth(column, layout[column] + e.HorizontalChange);
  }

  void Grip_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
  {
    ColumnsChanged?.Invoke(this, EventArgs.Empty);
  }

  // Double-clicking any size grip restores its column to its default width.
  void Grip_MouseDoubleClick(object sender, MouseButtonEventArgs e)
  {
    if (sender is not System.Windows.Controls.Primitives.Thumb { Tag: { } tag }) return;
    if (!int.TryParse(tag.ToString(), out int column)) return;
    ColumnLayout.Current.SetWidth(column, ColumnLayout.Defaults[column]);
    ColumnsChanged?.Invoke(this, EventArgs.Empty);
    e.Handled = true;
  }

  void ResetColumns_Click(object sender, RoutedEventArgs e)
  {
    ColumnLayout.Current.Reset();
    ColumnsChanged?.Invoke(this, EventArgs.Empty);
  }

  // Clicks on the scroll bars / thumbs must keep their own behavior.
  static bool IsInteractive(DependencyObject d)
  {
    while (d is not null)
    {
      if (d is System.Windows.Controls.Primitives.ScrollBar || d is System.Windows.Controls.Primitives.Thumb
        || d is System.Windows.Controls.Primitives.ButtonBase || d is System.Windows.Controls.TextBox) return true;
      if (d is System.Windows.Controls.TreeView) return false;
      d = GetParent(d);
    }
    return false;
  }

  static DependencyObject? GetParent(DependencyObject d)
    => d is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
      ? System.Windows.Media.VisualTreeHelper.GetParent(d)
      : System.Windows.LogicalTreeHelper.GetParent(d);
}
