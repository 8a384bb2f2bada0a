/*
 * Code-behind for the main window. The constructor loads saved settings once, uses them to restore
 * column widths and window placement (or falls back to a centred default), and wires the handlers
 * that write placement and widths back. Column-width changes restart a 700 ms timer, so a burst of
 * resizes ends in one save. On Loaded it warns about an unreachable startup path and then starts
 * the view model's first scan. It also rebuilds the theme menu, opens search results on click or
 * Enter, and raises itself when another launch hands over a folder.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Cytezo.App.Controls;
using Cytezo.App.Services;
using Cytezo.App.ViewModels;

namespace Cytezo.App;

public partial class MainWindow : Window
{
    readonly MainViewModel _vm = new();
    readonly SettingsService _settings = new();
    /// <summary>
    /// Debounce timer: every width change calls Stop then Start, so the save runs 700 ms after the
    /// last change, and Tick stops the timer so it runs only once per burst.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer _columnsSave =
        new() { Interval = TimeSpan.FromMilliseconds(700) };
    bool _compact;

    public MainWindow()
    {
        InitializeComponent();
        DataContext = _vm;

        var saved = _settings.Load();
        ColumnLayout.Current.Load(saved.ColumnWidths);

        // RestorePlacement returns false for missing, tiny or off-screen placements, so a centred
        // default is computed instead.
        if (!RestorePlacement(saved.Window))
            FitToDesktop();

        // Debounced: changed column widths are worth remembering within a second or two —
        // not only at close.
        _columnsSave.Tick += (_, _) =>
        {
            _columnsSave.Stop();
            var widths = ColumnLayout.Current.Snapshot();
            _settings.Update(s => s.ColumnWidths = widths);
        };
        ColumnLayout.Current.WidthsChanged += (_, _) =>
        {
            _columnsSave.Stop();
            _columnsSave.Start();
        };

        // The scan is awaited inside a try because nothing awaits this async lambda; a failure is
        // logged rather than escaping the handler.
        Loaded += async (_, _) =>
        {
            UpdateCompactMode();

            // A path that doesn't exist for THIS user (an elevated process can't see a drive
            // mapped in a normal account) must not silently open the wrong folder. Say so, once.
            if (App.UnreachableStartupPath is { } unreachable)
            {
                new WpfDialogService().ShowMessage(
                    "Không truy cập được thư mục",
                    $"\"{unreachable}\" không mở được trong Cytezo (chạy với quyền quản trị). " +
                    $"Ổ mạng đã ánh xạ của tài khoản thường không hiển thị với tiến trình quản trị — " +
                    $"hãy dùng đường dẫn \\\\máy-chủ\\thư-mục hoặc CHỌN THƯ MỤC.\n\n" +
                    $"Cytezo sẽ quét ổ Windows.",
                    DialogTone.Warning);
            }

            // StartupPath is null when no argument named an existing folder, and it is passed on
            // unchanged.
            try { await _vm.InitializeAsync(App.StartupPath); }
            catch (Exception ex) { Services.LogService.Error("Startup scan", ex); }
        };
        SizeChanged += (_, _) => UpdateCompactMode();
        Closing += (_, _) => SavePlacement();
        PreviewKeyDown += MainWindow_PreviewKeyDown;
        App.ThemeService.Changed += (_, _) => BuildThemeList();
        BuildThemeList();
    }

    /// <summary>Raises this window for a `cytezo` launched while Cytezo was already running.</summary>
    public void ActivateFromAnotherInstance(string? folder)
    {
        // The window is taken out of the minimized state first so that Show and Activate bring up
        // a visible window.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Show();
        Activate();
        // Belt and braces for Windows' foreground-lock: topmost-toggle forces the raise.
        Topmost = true;
        // Setting Topmost on and then off lifts the window to the top of the z-order without
        // leaving it pinned there.
        Topmost = false;
        Focus();

        // The caller passes a folder only if it exists; null or blank just raises the window
        // without starting a scan.
        if (!string.IsNullOrWhiteSpace(folder))
            _vm.ScanDriveCommand.Execute(folder);
    }

    // ---- Window placement -------------------------------------------------------------------

    void FitToDesktop()
    {
        var wa = SystemParameters.WorkArea;       // excludes the taskbar
        WindowStartupLocation = WindowStartupLocation.Manual;     // Left/Top below are honoured then
        MinWidth = Math.Min(960, wa.Width);        // on a sub-1280px display the minimum used to
        MinHeight = Math.Min(600, wa.Height);      // exceed the work area and push the top off-screen
        // Example with a 1920x1040 work area: MinWidth 960, MinHeight 600, Width = min(1440,
        // max(960, 1728)) = 1440, Height = min(880, max(600, 915.2)) = 880, Left = wa.Left + 240,
        // Top = wa.Top + 80.
        Width = Math.Min(1440, Math.Max(MinWidth, wa.Width * 0.90));
        Height = Math.Min(880, Math.Max(MinHeight, wa.Height * 0.88));
        Left = wa.Left + (wa.Width - Width) / 2;
        Top = wa.Top + (wa.Height - Height) / 2;
    }

    bool RestorePlacement(WindowPlacement? p)
    {
        // Sizes below 400x300 are treated as unusable, and the window falls back to FitToDesktop.
        if (p is null || p.Width < 400 || p.Height < 300) return false;

        // Reject placements that would open the window off-screen (e.g. a monitor that's gone).
        var vs = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                          SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        var here = new Rect(p.Left, p.Top, p.Width, p.Height);
        // Only a 40 px strip along the top edge, inset 40 px on each side, has to overlap the
        // virtual screen. A window saved at Left -3000 and Width 1200 gives a strip from -2960 to
        // -1880, which misses a screen that starts at 0, so it is rejected.
        if (!vs.IntersectsWith(new Rect(here.Left + 40, here.Top, Math.Max(1, here.Width - 80), 40)))
            return false;

        var wa = SystemParameters.WorkArea;
        WindowStartupLocation = WindowStartupLocation.Manual;
        MinWidth = Math.Min(960, wa.Width);
        MinHeight = Math.Min(600, wa.Height);
        Left = here.Left;
        Top = here.Top;
        // A saved size smaller than the current minimum is raised to that minimum.
        Width = Math.Max(MinWidth, here.Width);
        Height = Math.Max(MinHeight, here.Height);

        // Maximizing waits for Loaded, so the bounds set above stay the size the window returns to
        // when it is restored.
        if (p.Maximized)
            Loaded += (_, _) => WindowState = WindowState.Maximized;
        return true;
    }

    void SavePlacement()
    {
        // When the window is maximized or minimized, RestoreBounds gives the normal-state
        // rectangle, so the saved size is not the full screen.
        var r = WindowState == WindowState.Normal
            ? new Rect(Left, Top, ActualWidth, ActualHeight)
            : RestoreBounds;
        // If there are no usable bounds, nothing is saved and the earlier placement is kept.
        if (r.IsEmpty || double.IsInfinity(r.Width)) return;
        var placement = new WindowPlacement
        {
            Left = r.Left, Top = r.Top, Width = r.Width, Height = r.Height,
            Maximized = WindowState == WindowState.Maximized,
        };
        var widths = ColumnLayout.Current.Snapshot();
        // Column widths are saved again here together with the placement, so closing does not
        // depend on a pending debounced save.
        _settings.Update(s => { s.Window = placement; s.ColumnWidths = widths; });
    }

    // ---- Responsive topbar ------------------------------------------------------------------

    void UpdateCompactMode()
    {
        // ActualWidth is 0 before layout, and then nothing collapses. At 1300 px only the
        // drive-usage label is hidden; below 1260 px the three topbar labels are hidden as well.
        bool compact = ActualWidth > 0 && ActualWidth < 1260;
        _compact = compact;
        var v = compact ? Visibility.Collapsed : Visibility.Visible;
        DrivesLabel.Visibility = v;
        LargestLabel.Visibility = v;
        ExportLabel.Visibility = v;
        DriveUsageLabel.Visibility = ActualWidth > 0 && ActualWidth < 1400
            ? Visibility.Collapsed : Visibility.Visible;
    }

    // ---- Keyboard wiring --------------------------------------------------------------------

    void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+F — focus the search box.
        if (e.Key == Key.F && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
        {
            // The modifier test is a bit check, so Ctrl+Shift+F also matches; the preview event
            // runs before the focused control sees the key.
            SearchBox.Focus();
            SearchBox.SelectAll();
            e.Handled = true;
        }
    }

    // ---- Drive menu -------------------------------------------------------------------------

    async void DrivesButton_Checked(object sender, RoutedEventArgs e)
    {
        // This is an async void handler, so exceptions are caught and logged here because no
        // caller awaits it.
        try { await _vm.RefreshDrivesAsync(); }
        catch (Exception ex) { LogService.Error("Drives", ex); }
    }

    void DriveItem_Click(object sender, RoutedEventArgs e)
    {
        // Picking a drive closes the drive menu.
        DrivesButton.IsChecked = false;
    }

    // ---- Theme menu --------------------------------------------------------------------------

    void ThemeButton_Checked(object sender, RoutedEventArgs e) => BuildThemeList();

    void BuildThemeList()
    {
        // The list is rebuilt from scratch on every call, whether the theme changed or the menu
        // opened, so the bold name and the checkmark follow the current theme.
        ThemeList.Children.Clear();
        foreach (var t in Services.ThemeService.All)
        {
            var current = t.Id == App.ThemeService.Current;

            var row = new Grid { Width = 206 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var swatch = new System.Windows.Shapes.Ellipse
            {
                Width = 18, Height = 18,
                Fill = (Brush)new BrushConverter().ConvertFromString(t.Swatch)!,
                Stroke = Brushes.White, StrokeThickness = 2,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            var name = new TextBlock
            {
                Text = t.Name, VerticalAlignment = VerticalAlignment.Center,
                FontWeight = current ? FontWeights.SemiBold : FontWeights.Normal,
            };
            var check = new TextBlock
            {
                Text = "\uE73E", Style = (Style)FindResource("GlyphText"),
                Visibility = current ? Visibility.Visible : Visibility.Collapsed,
            };
            // A resource reference rather than a fixed brush, so the checkmark's colour updates
            // when the theme is switched.
            check.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryBrush");

            Grid.SetColumn(name, 1);
            Grid.SetColumn(check, 2);
            row.Children.Add(swatch);
            row.Children.Add(name);
            row.Children.Add(check);

            var item = new Button
            {
                Content = row,
                Style = (Style)FindResource("GhostButton"),
                Tag = null,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(8, 7, 8, 7),
                Margin = new Thickness(0, 1, 0, 1),
                FontWeight = FontWeights.Normal,
                ToolTip = t.Name,
            };
            item.Click += (_, _) =>
            {
                App.ThemeService.Apply(t.Id);
                // Update returns false when the settings could not be written; the theme still
                // applies for this session and the status line reports it.
                if (!_settings.Update(s => s.Theme = t.Id))
                    _vm.Status = "Không lưu được lựa chọn giao diện (settings.json).";
                ThemeButton.IsChecked = false;
            };
            ThemeList.Children.Add(item);
        }
    }

    // ---- Search results list: a DoubleClick handler on ListBox never fires here, because
    //      ListBoxItem handles left button-down and swallows the event. Open on button RELEASE,
    //      climbing to the item under the cursor so a click on the row text counts too.
    void ResultsList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject origin) return;
        // Climbs from the clicked element to its ListBoxItem; clicks on empty space or on items
        // that are not search results fall through the guards and do nothing.
        if (ItemsControl.ContainerFromElement(ResultsList, origin) is not ListBoxItem item) return;
        if (item.DataContext is not SearchResultItem result) return;

        _vm.RevealCommand.Execute(result);      // reveals the result in the board
        e.Handled = true;
    }

    /// <summary>
    /// Enter on the selected result reveals it the same way a mouse release does.
    /// </summary>
    void ResultsList_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        if (ResultsList.SelectedItem is SearchResultItem result)
        {
            _vm.RevealCommand.Execute(result);
            e.Handled = true;
        }
    }

    void TreeArea_ColumnsChanged(object sender, EventArgs e)
    {
        // Restarts the same debounce timer as WidthsChanged, so both sources produce a single
        // save.
        _columnsSave.Stop();
        _columnsSave.Start();
    }
}
