/*
 * Drives the main window: it scans a chosen root into a FileSystemNode tree shown through
 * TreeNodeViewModel rows, reports progress and drive usage, and edits that tree in place after
 * deletes, renames, new folders and branch rescans. ScanAsync pairs a cancellation source with a
 * generation counter so that only the newest scan may touch the UI; on a new root it first shows a
 * quick preview, then swaps in the full result while keeping expansion and selection by path.
 * Selection is shared state: _selected is the focused row and _multi the highlighted set, and
 * every change ends in RaiseSelectionChanged so bound properties and command enablement refresh.
 * Mutations walk Parent links to correct ancestor totals and then refresh the affected rows.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media;
using Cytezo.App.Services;
using Cytezo.Core.Classification;
using Cytezo.Core.Models;
using Cytezo.Core.Operations;
using Cytezo.Core.Scanning;
using Cytezo.Core.Sorting;
using Cytezo.Platform.Windows.Operations;
using Cytezo.Platform.Windows.Scanning;

namespace Cytezo.App.ViewModels;

/// <summary>Main window view model.</summary>
public sealed partial class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Captured once when the type is initialized; every "N0", "0.0" and "P0" format in this class
    /// uses it, so a later change of the thread culture is not seen here.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.CurrentCulture;
    /// <summary>
    /// Caps both name search and the largest-files list; the search title tells the user when the
    /// match count exceeded this cap.
    /// </summary>
    private const int MaxSearchResults = 300;
    /// <summary>
    /// Ids for folders created in place count down from the largest ulong, one per created folder,
    /// so each synthetic id differs from the others handed out by this instance.
    /// </summary>
    private ulong _nextSyntheticId = ulong.MaxValue;

    private readonly Cytezo.Core.Scanning.ScanCoordinator _scanner;
    private readonly IFileOperationService _ops;
    private readonly IDialogService _dialogs;
    private readonly IShellActions _shell;

    /// <summary>
    /// Belongs to the newest ScanAsync call; a new scan cancels and disposes it, and StopScan only
    /// cancels it.
    /// </summary>
    private CancellationTokenSource? _scanCts;
    /// <summary>
    /// Shared by name search and largest-files: starting either cancels the previous run, so only
    /// the newest run fills SearchResults.
    /// </summary>
    private CancellationTokenSource? _searchCts;
    /// <summary>
    /// Incremented by every ScanAsync; a scan keeps its own value and treats any difference as
    /// having been superseded.
    /// </summary>
    private int _generation;
    /// <summary>
    /// The focused row. A plain selection also puts it into _multi, which is why HasMultiSelection
    /// tests for more than one entry rather than for a non-empty set.
    /// </summary>
    private TreeNodeViewModel? _selected;
    private bool _scanning;
    private bool _busy;
    private double _progress;
    private string _status = "Sẵn sàng";
    private string _root = DefaultRoot();
    private string? _fallbackReason;
    private bool _indeterminate = true;
    private string _engineText = string.Empty;
    private string _summary = string.Empty;
    private double _driveUsedFraction;
    private string _driveUsageText = string.Empty;
    private string _driveLabel = string.Empty;
    private string _searchText = string.Empty;
    private bool _isSearchOpen;
    private string _searchTitle = string.Empty;
    /// <summary>
    /// Rows whose IsMultiSelected flag is set; AddToSelection, SetMulti, ClearMultiSelection and
    /// RemoveInPlace keep the set and the flags in step.
    /// </summary>
    private readonly HashSet<TreeNodeViewModel> _multi = new();
    /// <summary>
    /// Start point for SelectRange; ClearMultiSelection resets it to null.
    /// </summary>
    private TreeNodeViewModel? _anchor;
    private ICommand? _selectAll;
    /// <summary>
    /// True only while FocusNode flips the IsSelected flags of the old and new focused rows, and
    /// exposed through IsFocusing for listeners that need to tell those programmatic changes apart.
    /// </summary>
    private bool _focusing;

    /// <summary>
    /// Default wiring: a ScanCoordinator over the native NTFS engine and the Win32 directory
    /// engine, with Windows file operations, WPF dialogs and shell actions.
    /// </summary>
    public MainViewModel()
        : this(new ScanCoordinator(new NativeNtfsScanEngine(), new Win32DirectoryScanEngine()), new WindowsFileOperationService(), new WpfDialogService(), new ShellActions())
    {
    }

    /// <summary>Injectable constructor for tests.</summary>
    public MainViewModel(ScanCoordinator scanner, IFileOperationService ops, IDialogService? dialogs = null, IShellActions? shell = null)
    {
        // Dialog and shell services default to the WPF and Windows implementations when a caller
        // passes null.
        _scanner = scanner;
        _ops = ops;
        _dialogs = dialogs ?? new WpfDialogService();
        _shell = shell ?? new ShellActions();

        // Every command that starts async work goes through Run, so an exception is logged and
        // shown instead of being lost; the second lambda is CanExecute and is re-evaluated
        // whenever RaiseCommands fires.
        RefreshCommand = new RelayCommand(_ => Run(() => ScanAsync(RootPath)), _ => !IsScanning);
        StopCommand = new RelayCommand(_ => StopScan(), _ => IsScanning);
        ChooseFolderCommand = new RelayCommand(_ => ChooseFolder());
        ScanDriveCommand = new RelayCommand(p => { if (p is string root) Run(() => ScanAsync(root)); });
        // Rescanning the selected folder is refused for the root row; a root rescan goes through
        // RefreshCommand.
        ScanSelectedCommand = new RelayCommand(_ => { var n = SelectedNode; if (n is { Model.IsDirectory: true }) Run(() => ScanAsync(n.Path)); },
            _ => SelectedNode is { Model.IsDirectory: true, IsRoot: false });
        RefreshBranchCommand = new RelayCommand(_ => { if (SelectedNode is { } n) Run(() => RefreshBranchAsync(n)); },
            _ => !IsBusy && !IsScanning && SelectedNode is { Model.IsDirectory: true });
        // Both delete commands go through DeleteSelectionAsync, which chooses single or batch
        // deletion from the current selection.
        DeleteForeverCommand = new RelayCommand(_ => Run(() => DeleteSelectionAsync(forever: true)), _ => CanDelete && !IsBusy && !IsScanning);
        RecycleCommand = new RelayCommand(_ => Run(() => DeleteSelectionAsync(forever: false)), _ => CanDelete && !IsBusy && !IsScanning);
        OpenCommand = new RelayCommand(_ => OpenSelected(), _ => SelectedNode is not null);
        OpenLocationCommand = new RelayCommand(_ => OpenLocation(), _ => SelectedNode is not null);
        CopyPathCommand = new RelayCommand(_ => CopyPath(), _ => SelectedNode is not null);
        PropertiesCommand = new RelayCommand(_ => ShowProperties(), _ => SelectedNode is not null);
        RenameCommand = new RelayCommand(_ => { if (SelectedNode is { } n) Run(() => RenameAsync(n)); },
            _ => CanModify && !IsBusy && !IsScanning);
        NewFolderCommand = new RelayCommand(_ => { if (SelectedNode is { } n) Run(() => CreateFolderAsync(n)); },
            _ => CanCreateFolder && !IsBusy && !IsScanning);
        // Export needs a tree and waits for other busy work, but its CanExecute does not look at
        // IsScanning.
        ExportCommand = new RelayCommand(_ => Run(ExportAsync), _ => !IsBusy && RootNodes.Count > 0);
        SearchCommand = new RelayCommand(_ => Run(SearchAsync));
        LargestFilesCommand = new RelayCommand(_ => Run(LargestFilesAsync), _ => RootNodes.Count > 0);
        // Resets the query text, hides the results panel and drops the listed results.
        ClearSearchCommand = new RelayCommand(_ => { SearchText = string.Empty; IsSearchOpen = false; SearchResults.Clear(); });
        // The parameter is the clicked SearchResultItem; RevealNode expands the path down to its
        // node and selects it.
        RevealCommand = new RelayCommand(p => { if (p is SearchResultItem r) RevealNode(r.Node); });
    }

    // State
    public ObservableCollection<TreeNodeViewModel> RootNodes { get; } = new();
    public ObservableCollection<DriveItem> Drives { get; } = new();
    public ObservableCollection<SearchResultItem> SearchResults { get; } = new();

    public string RootPath { get => _root; set { _root = value; OnProp(); } }
    /// <summary>
    /// Three cases: null clears the multi-selection; a row outside _multi replaces it with just
    /// that row and makes it the range anchor; a row already in _multi only moves focus, so an
    /// existing multi-selection survives. Each case re-raises the selection-dependent properties
    /// and commands.
    /// </summary>
    public TreeNodeViewModel? SelectedNode
    {
        get => _selected;
        set
        {
            if (value is null)
            {
                ClearMultiSelection();
            }
            else if (!_multi.Contains(value))
            {
                ClearMultiSelection();
                AddToSelection(value);
                _anchor = value;
            }
            _selected = value;
            RaiseSelectionChanged();
        }
    }
    public string Status { get => _status; set { _status = value; OnProp(); } }
    /// <summary>
    /// SelectedBlockReason and command enablement both depend on the scanning flag, so they are
    /// re-raised with it.
    /// </summary>
    public bool IsScanning { get => _scanning; set { _scanning = value; OnProp(); OnProp(nameof(SelectedBlockReason)); RaiseCommands(); } }
    public bool IsBusy { get => _busy; set { _busy = value; OnProp(); RaiseCommands(); } }
    public double ScanProgress { get => _progress; set { _progress = value; OnProp(); } }
    public bool IsProgressIndeterminate { get => _indeterminate; set { _indeterminate = value; OnProp(); } }
    public string EngineText { get => _engineText; set { _engineText = value; OnProp(); } }
    public string? FallbackReason { get => _fallbackReason; set { _fallbackReason = value; OnProp(); } }
    public string SummaryText { get => _summary; set { _summary = value; OnProp(); } }
    public string DriveLabel { get => _driveLabel; set { _driveLabel = value; OnProp(); } }
    public string DriveUsageText { get => _driveUsageText; set { _driveUsageText = value; OnProp(); } }
    /// <summary>
    /// DriveAlmostFull is derived from this value, so it is notified together with it.
    /// </summary>
    public double DriveUsedFraction { get => _driveUsedFraction; set { _driveUsedFraction = value; OnProp(); OnProp(nameof(DriveAlmostFull)); } }
    /// <summary>
    /// Threshold is 90 % used; for example 0.93 gives true and 0.89 gives false.
    /// </summary>
    public bool DriveAlmostFull => _driveUsedFraction >= 0.9;
    /// <summary>
    /// A null coming from a binding is stored as empty, so SearchAsync can call Trim without a null
    /// check.
    /// </summary>
    public string SearchText { get => _searchText; set { _searchText = value ?? string.Empty; OnProp(); } }
    public string SearchTitle { get => _searchTitle; set { _searchTitle = value; OnProp(); } }
    public bool IsSearchOpen { get => _isSearchOpen; set { _isSearchOpen = value; OnProp(); } }

    /// <summary>Number of full scans started (test hook).</summary>
    public int FullRescanRequestCount { get; private set; }

    /// <summary>
    /// A single row must pass DeletePolicy itself; for a multi-selection one deletable row is
    /// enough.
    /// </summary>
    public bool CanDelete
    {
        get
        {
            if (HasMultiSelection)
            {
                // Any deletable item enables the action; protected ones are skipped during deletion.
                return _multi.Any(n => DeletePolicy.CanDelete(n.Model));
            }
            return SelectedNode is { } n && DeletePolicy.CanDelete(n.Model);
        }
    }
    /// <summary>
    /// Rename needs exactly one selected row, and that row must pass DeletePolicy.
    /// </summary>
    public bool CanModify => !HasMultiSelection && SelectedNode is { } n && DeletePolicy.CanDelete(n.Model);
    /// <summary>
    /// Creating a folder needs one selected directory; only its risk level is checked, through the
    /// RiskLevel overload, not the full node check used for deletion.
    /// </summary>
    public bool CanCreateFolder => !HasMultiSelection && SelectedNode is { } n && n.Model.IsDirectory
                                    && DeletePolicy.CanDelete(n.Model.RiskLevel);

    /// <summary>
    /// Priority order: the scanning message first, then the protected count of a multi-selection,
    /// then the policy reason for the single row. With 2 of 5 selected rows protected the text
    /// reports "2/5"; with 5 of 5 it reports that all are protected.
    /// </summary>
    public string? SelectedBlockReason
    {
        get
        {
            if (IsScanning && SelectedNode is not null)
            {
                return "Đang quét — xóa, đổi tên và tạo thư mục sẽ mở lại khi quét xong (hoặc bấm DỪNG).";
            }
            if (HasMultiSelection)
            {
                int blocked = _multi.Count(n => !DeletePolicy.CanDelete(n.Model));
                if (blocked > 0)
                {
                    return blocked == _multi.Count
                        ? "Mọi mục đã chọn đều được bảo vệ — không thể xóa."
                        : $"{blocked.ToString("N0", Culture)}/{_multi.Count.ToString("N0", Culture)} mục được bảo vệ sẽ được bỏ qua khi xóa.";
                }
                return null;
            }
            return SelectedNode is { } sel ? DeletePolicy.GetBlockReason(sel.Model) : null;
        }
    }

    /// <summary>
    /// Status-bar text for the selection: a count and size for several rows, or name, size,
    /// contents and share of the parent for one row.
    /// </summary>
    public string SelectedInfo
    {
        get
        {
            if (HasMultiSelection)
            {
                // Count nested picks once.
                var total = _multi
                    .Where(m => !m.Model.IsHardLink && !_multi.Any(o => !ReferenceEquals(o, m) && IsAncestor(o.Model, m.Model)))
                    .Sum(m => Math.Max(0, m.Model.SizeBytes));
                return $"{_multi.Count.ToString("N0", Culture)} mục đã chọn • {TreeNodeViewModel.FormatSize(total)}";
            }

            if (SelectedNode is not { } node)
            {
                return string.Empty;
            }

            var info = $"{node.Name} • {node.SizeText}";
            // File and folder counts are left out while the row reports IsPending, since its
            // totals are not final then.
            if (node.Model.IsDirectory && !node.IsPending)
            {
                info += $" • {node.Model.DescendantFileCount.ToString("N0", Culture)} tệp • {node.Model.DescendantFolderCount.ToString("N0", Culture)} thư mục";
            }
            if (!string.IsNullOrEmpty(node.PercentText))
            {
                info += $" • {node.PercentText} thư mục cha";
            }
            return info;
        }
    }

    // Commands
    public ICommand RefreshCommand { get; }
    public ICommand StopCommand { get; }
    public ICommand ChooseFolderCommand { get; }
    public ICommand ScanDriveCommand { get; }
    public ICommand ScanSelectedCommand { get; }
    public ICommand RefreshBranchCommand { get; }
    public ICommand DeleteForeverCommand { get; }
    public ICommand RecycleCommand { get; }
    public ICommand OpenCommand { get; }
    public ICommand OpenLocationCommand { get; }
    public ICommand CopyPathCommand { get; }
    public ICommand PropertiesCommand { get; }
    public ICommand RenameCommand { get; }
    public ICommand NewFolderCommand { get; }
    public ICommand ExportCommand { get; }
    public ICommand SearchCommand { get; }
    public ICommand LargestFilesCommand { get; }
    public ICommand ClearSearchCommand { get; }
    public ICommand RevealCommand { get; }

    /// <summary>Asks the view to scroll/expand to a node (used by search results).</summary>
    public event Action<TreeNodeViewModel>? RevealRequested;

    /// <summary>
    /// Root of the drive that holds the system directory, e.g. C:\ for C:\Windows\System32; a null
    /// result or any exception falls back to C:\.
    /// </summary>
    public static string DefaultRoot()
    {
        try
        {
            return Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\";
        }
        catch
        {
            return @"C:\";
        }
    }

    public async Task InitializeAsync(string? requestedRoot)
    {
        // The drive list is started without being awaited so the first scan begins at once; a
        // blank requested root means DefaultRoot.
        _ = RefreshDrivesAsync();
        await ScanAsync(string.IsNullOrWhiteSpace(requestedRoot) ? DefaultRoot() : requestedRoot!);
    }

    /// <summary>
    /// Validates and normalizes the root, cancels any running scan, shows a quick preview when the
    /// root changes, then awaits the full scan and replaces the tree while keeping expansion and
    /// selection. After each await the generation is checked, so a superseded scan leaves the UI
    /// alone.
    /// </summary>
    public async Task ScanAsync(string root)
    {
        string full;
        try
        {
            // GetFullPath throws on malformed paths; the message is shown and no state changes.
            full = Path.GetFullPath(root);
        }
        catch (Exception ex)
        {
            _dialogs.ShowMessage("Đường dẫn không hợp lệ", ex.Message, DialogTone.Warning);
            return;
        }

        if (!Directory.Exists(full))
        {
            _dialogs.ShowMessage("Không tìm thấy thư mục", $"\"{full}\" không tồn tại hoặc không truy cập được.", DialogTone.Warning);
            return;
        }

        // Trailing backslashes are trimmed and case is ignored, so "C:\Data\" and "c:\data" count
        // as the same root; a same-root rescan keeps the current tree visible instead of showing a
        // preview.
        var currentRootPath = RootNodes.FirstOrDefault()?.Path;
        bool sameAsCurrentRoot = currentRootPath is not null
            && string.Equals(full.TrimEnd('\\'), currentRootPath.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

        _scanCts?.Cancel();
        _scanCts?.Dispose();
        var cts = new CancellationTokenSource();
        _scanCts = cts;
        var ct = cts.Token;
        // The captured generation is what Current compares against; any later ScanAsync makes it
        // stale.
        var gen = ++_generation;
        // Counts every scan that passed validation, including same-root rescans.
        FullRescanRequestCount++;

        IsScanning = true;
        IsProgressIndeterminate = true;
        ScanProgress = 0;
        FallbackReason = null;
        EngineText = string.Empty;
        RootPath = full;
        IsSearchOpen = false;
        // Runs in the background and discards its result if RootPath changes before it finishes.
        _ = UpdateDriveUsageAsync(full);

        bool Current() => gen == _generation;

        try
        {
            if (!sameAsCurrentRoot)
            {
                // A new root clears the old selection and summary before the preview replaces the
                // tree.
                SelectedNode = null;
                SummaryText = string.Empty;
                Status = "Đang đọc nhanh cấu trúc thư mục…";
                // The preview is built on a pool thread and observes the same token, so StopScan
                // or a newer scan can interrupt it.
                var preview = await Task.Run(() => QuickPreviewBuilder.Build(full, ct), ct);
                if (!Current())
                {
                    return;
                }
                // An empty ViewState leaves only the root row expanded and nothing selected.
                ReplaceTree(preview, new ViewState());
                Status = "Đã hiện cấu trúc ban đầu • đang tính dung lượng đầy đủ (Fast NTFS nếu khả dụng)…";
            }
            else
            {
                Status = "Đang quét lại…";
            }

            // Progress<T> posts each report to the context captured here, so ApplyProgress runs on
            // the UI thread when ScanAsync was started from it.
            var progress = new Progress<ScanProgress>(p =>
            {
                // The newest scan owns the UI even if a previous cancelled one still unwinds.
                if (Current() && !ct.IsCancellationRequested)
                {
                    ApplyProgress(p);
                }
            });

            // Scanner failures propagate: ScanCoordinator already falls back to Win32 for engine
            // failures.
            var result = await _scanner.ScanAsync(full, progress, ct);
            // A superseded or stopped scan returns with the tree as it is; finally then also
            // leaves the flags to the newer scan.
            if (!Current() || ct.IsCancellationRequested)
            {
                return;
            }

            // Thrown so the general catch handles it, which keeps a preview tree on screen if one
            // exists.
            if (result.Root is null)
            {
                throw new InvalidOperationException("Trình quét không trả về cây thư mục.");
            }

            // The view state is read from the tree on screen (preview or previous result) and
            // reapplied by path, because the full scan produces new node objects.
            ReplaceTree(result.Root, CaptureViewState());
            // The engine name gets a fallback suffix whenever the result carries a fallback
            // reason.
            EngineText = result.FallbackReason is null ? result.EngineName : $"{result.EngineName} (dự phòng)";
            FallbackReason = result.FallbackReason is null ? null : $"Fast NTFS không dùng được: {result.FallbackReason}";
            SummaryText = $"{TreeNodeViewModel.FormatSize(result.Root.SizeBytes)} • {result.Root.DescendantFileCount.ToString("N0", Culture)} tệp • {result.Root.DescendantFolderCount.ToString("N0", Culture)} thư mục";
            // Reports node count and elapsed seconds; the unreadable-entry part appears only when
            // the error count is above zero.
            Status = $"Hoàn tất • {EngineText} • {result.Nodes.Count.ToString("N0", Culture)} mục • {result.Elapsed.TotalSeconds.ToString("0.0", Culture)} giây" + (result.Errors.Count > 0 ? $" • {result.Errors.Count.ToString("N0", Culture)} mục không đọc được" : "");
            ScanProgress = 1;
            IsProgressIndeterminate = false;
        }
        catch (OperationCanceledException)
        {
            // A stopped scan keeps whatever tree is shown, preview or previous result; the status
            // text differs by whether any tree exists.
            if (Current())
                Status = RootNodes.Count > 0 ? "Đã dừng quét • đang hiển thị kết quả hiện có (thư mục chưa quét xong không thể xóa)" : "Đã dừng quét";
        }
        catch (Exception ex)
        {
            if (!Current())
            {
                return; // superseded — its exception is noise
            }
            // Only failures of the current scan are logged; a preview on screen is kept and no
            // dialog opens.
            LogService.Error($"Scan {full}", ex);
            if (RootNodes.Count > 0)
            {
                Status = $"Quét đầy đủ thất bại: {ex.Message} • đang hiển thị kết quả sơ bộ";
            }
            else
            {
                Status = $"Lỗi: {ex.Message}";
                _dialogs.ShowMessage("Không quét được", ex.Message, DialogTone.Danger);
            }
        }
        finally
        {
            // Only the current scan clears the flags; a superseded one leaves them set for the
            // newer scan.
            if (Current())
            {
                IsScanning = false;
                IsProgressIndeterminate = false;
            }
        }
    }

    /// <summary>
    /// Builds "engine • message • N items • s seconds" and adds a percentage when known; the item
    /// count appears only when RecordsRead is positive. A Fraction of 0.42 sets the bar to 0.42 and
    /// appends 42 % in culture format; a null Fraction switches the bar to indeterminate.
    /// </summary>
    private void ApplyProgress(ScanProgress p)
    {
        var sb = new StringBuilder(p.Engine).Append(" • ").Append(string.IsNullOrWhiteSpace(p.Message) ? "Đang quét" : p.Message);
        if (p.RecordsRead > 0)
        {
            sb.Append(" • ").Append(p.RecordsRead.ToString("N0", Culture)).Append(" mục");
        }
        sb.Append(" • ").Append(p.Elapsed.TotalSeconds.ToString("0.0", Culture)).Append(" giây");
        if (p.Fraction is double fraction)
        {
            sb.Append(" • ").Append(fraction.ToString("P0", Culture));
            ScanProgress = fraction;
            IsProgressIndeterminate = false;
        }
        else
        {
            IsProgressIndeterminate = true;
        }
        Status = sb.ToString();
    }

    private void ChooseFolder()
    {
        // The picker starts at the current root; null means the user cancelled and nothing
        // happens.
        var folder = _dialogs.PickFolder(RootPath);
        if (folder is not null)
        {
            Run(() => ScanAsync(folder));
        }
    }

    /// <summary>
    /// Multi-selection and search results are dropped first because they reference rows of the old
    /// tree. The root row is expanded, expansion is restored below it, then the old selection is
    /// looked up by path through FindByPath, which realizes children on the way.
    /// </summary>
    private void ReplaceTree(FileSystemNode root, ViewState state)
    {
        ClearMultiSelection();
        RootNodes.Clear();
        SearchResults.Clear();
        var rootVm = new TreeNodeViewModel(root, null) { IsExpanded = true };
        RootNodes.Add(rootVm);
        RestoreExpansion(rootVm, state);
        // Clears focus and multi-selection so restoring the previous selection starts from
        // nothing.
        SelectedNode = null;
        if (state.Selected is not null && FindByPath(state.Selected) is { } selected)
        {
            Select(selected, true);
        }
        RaiseCommands();
    }

    /// <summary>
    /// Depth-first over realized rows: records the path of each expanded row and descends only into
    /// expanded rows, so expansion inside a collapsed branch is not kept. The focused row's path is
    /// stored too.
    /// </summary>
    private ViewState CaptureViewState()
    {
        var vs = new ViewState { Selected = SelectedNode?.Path };
        var stack = new Stack<TreeNodeViewModel>(RootNodes);
        while (stack.Count > 0)
        {
            var vm = stack.Pop();
            if (vm.IsExpanded)
            {
                vs.Expanded.Add(vm.Path);
                foreach (var c in vm.RealizedChildren)
                {
                    stack.Push(c);
                }
            }
        }
        return vs;
    }

    /// <summary>Re-expands children of directories that were expanded in the old view and still
    /// exist in the new tree. Recurses one level at a time, realizing only relevant branches.</summary>
    private static void RestoreExpansion(TreeNodeViewModel root, ViewState state)
    {
        // Nothing was expanded, so no branch needs realizing; the caller has already expanded the
        // root row itself.
        if (state.Expanded.Count == 0)
        {
            return;
        }

        // Only directories whose path was in the expanded set are pushed, so the walk never
        // descends into branches the user had collapsed.
        var stack = new Stack<TreeNodeViewModel>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var vm = stack.Pop();
            foreach (var c in vm.RealizedChildren)
            {
                if (c.Model.IsDirectory && state.Expanded.Contains(c.Path))
                {
                    c.IsExpanded = true;
                    stack.Push(c);
                }
            }
        }
    }

    /// <summary>
    /// Walks down from the root one path segment at a time, realizing each level and matching names
    /// case-insensitively. With root "C:\" (trimmed to "C:") and target "C:\Data\Logs", rel is
    /// "Data\Logs" and two lookups follow. Returns null for paths outside the root or a missing
    /// segment.
    /// </summary>
    public TreeNodeViewModel? FindByPath(string path)
    {
        var node = RootNodes.FirstOrDefault();
        if (node is null)
        {
            return null;
        }

        // Trimming both makes "C:\" and "C:" equal; the separator added in the prefix test keeps
        // "C:\Data2" from matching root "C:\Data".
        var rootPath = node.Path.TrimEnd('\\');
        var target = path.TrimEnd('\\');
        if (target.Equals(rootPath, StringComparison.OrdinalIgnoreCase))
        {
            return node;
        }
        if (!target.StartsWith(rootPath + "\\", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var rel = target[(rootPath.Length + 1)..];
        foreach (var part in rel.Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            node.Realize();
            var child = node.Children.FirstOrDefault(c => c.Name.Equals(part, StringComparison.OrdinalIgnoreCase));
            if (child == null)
            {
                return null;
            }
            node = child;
        }
        return node;
    }

    /// <summary>
    /// Builds the chain of ancestors of the target by Parent links and requires its top to be the
    /// current root model by reference, then expands and realizes each level, matching children by
    /// model reference. A node from a replaced tree, or one since removed, fails with a status
    /// message instead.
    /// </summary>
    public bool RevealNode(FileSystemNode target)
    {
        if (RootNodes.FirstOrDefault() is not { } root) return false;
        var chain = new Stack<FileSystemNode>();
        // Pushing from target upward leaves the topmost ancestor on top of the stack.
        for (var p = target; p != null; p = p.Parent) chain.Push(p);
        if (chain.Count == 0 || chain.Pop() != root.Model) { Status = "Mục này không còn trong cây hiện tại."; return false; }
        var cur = root;
        while (chain.Count > 0)
        {
            var next = chain.Pop();
            cur.IsExpanded = true;
            cur.Realize();
            var vm = cur.Children.FirstOrDefault(c => c.Model == next);
            if (vm is null) { Status = "Mục này không còn trong cây hiện tại."; return false; }
            cur = vm;
        }
        IsSearchOpen = false;
        Select(cur, true);
        return true;
    }

    /// <summary>
    /// SelectOnly replaces the multi-selection and moves focus; reveal additionally asks the view
    /// to bring the row into view.
    /// </summary>
    private void Select(TreeNodeViewModel vm, bool reveal)
    {
        SelectOnly(vm);
        if (reveal) RevealRequested?.Invoke(vm);
    }

    /// <summary>
    /// Strict and by reference: a node is never its own ancestor here.
    /// </summary>
    private static bool IsAncestor(FileSystemNode ancestor, FileSystemNode node)
    {
        for (var p = node.Parent; p != null; p = p.Parent)
        {
            if (ReferenceEquals(p, ancestor)) return true;
        }
        return false;
    }

    /// <summary>
    /// Only cancels; ScanAsync's handlers set the status and clear the flags.
    /// </summary>
    public void StopScan() => _scanCts?.Cancel();

    /// <summary>
    /// The root row delegates to a full ScanAsync; a folder that no longer exists is removed from
    /// the tree. Otherwise the folder is rescanned and spliced into the existing model so scroll
    /// position and the rest of the tree stay intact.
    /// </summary>
    public async Task RefreshBranchAsync(TreeNodeViewModel dir)
    {
        if (!dir.Model.IsDirectory) return;
        if (dir.IsRoot) { await ScanAsync(RootPath); return; }
        var model = dir.Model;
        var path = model.FullPath;
        if (!Directory.Exists(path))
        {
            RemoveInPlace(dir);
            Status = "Thư mục không còn tồn tại • đã gỡ khỏi cây.";
            return;
        }

        IsBusy = true;
        Status = $"Đang quét lại \"{model.Name}\"…";

        try
        {
            // Calls the coordinator's Fallback engine directly, without progress and without
            // cancellation; a null root returns with the tree unchanged and finally clears IsBusy.
            var result = await _scanner.Fallback.ScanAsync(path, null, CancellationToken.None);
            if (result.Root is null) return;
            // Captured before ResetChildren discards the branch's rows, so expansion inside the
            // branch can be restored afterwards.
            var st = CaptureViewState();

            // ReplaceTree would reset scroll and selection. Splice the rescanned subtree in its
            // place and apply the deltas to its ancestors.
            var fresh = result.Root;
            // Deltas are taken before the model totals are overwritten. If the folder was 500 MB
            // and now scans at 320 MB, dSize is −180 MB and is added to every ancestor.
            long dSize = fresh.SizeBytes - model.SizeBytes;
            long dAlloc = fresh.AllocatedBytes - model.AllocatedBytes;
            int dFiles = fresh.DescendantFileCount - model.DescendantFileCount;
            int dFolders = fresh.DescendantFolderCount - model.DescendantFolderCount;
            // The fresh children are reparented onto the existing model so that the model object
            // and its row keep their identity; ToList snapshots the fresh list before it is
            // walked.
            model.ClearChildren();
            foreach (var c in fresh.ChildNodes.ToList())
            {
                c.Parent = model;
                c.ParentId = model.Id;
                model.Children.Add(c);
            }
            model.SizeBytes = fresh.SizeBytes;
            model.AllocatedBytes = fresh.AllocatedBytes;
            model.DescendantFileCount = fresh.DescendantFileCount;
            model.DescendantFolderCount = fresh.DescendantFolderCount;
            model.ContainsProtected = fresh.ContainsProtected;
            model.SubtreeUnknown = fresh.SubtreeUnknown;
            model.ContainsUnknown = fresh.ContainsUnknown;
            // Ancestors get the deltas, each total clamped at zero.
            for (var p = model.Parent; p != null; p = p.Parent)
            {
                p.SizeBytes = Math.Max(0, p.SizeBytes + dSize);
                p.AllocatedBytes = Math.Max(0, p.AllocatedBytes + dAlloc);
                p.DescendantFileCount = Math.Max(0, p.DescendantFileCount + dFiles);
                p.DescendantFolderCount = Math.Max(0, p.DescendantFolderCount + dFolders);
            }
            // The branch's protected and unknown flags may have changed, so containment is
            // recomputed from the parent upward.
            TreeAggregator.RefreshContainmentUpwards(model.Parent);
            // Checked before ResetChildren because any selected descendant rows are about to be
            // discarded; in that case selection moves to the rescanned folder.
            var hadSelection = _multi.Any(m => IsAncestor(model, m.Model));
            dir.ResetChildren();
            RestoreExpansion(dir, st);
            if (hadSelection) SelectOnly(dir);
            UpdateAncestors(dir);
            UpdateSummary();
            // Re-raise the selection so dependent state refreshes.
            SelectedNode = SelectedNode;
            Status = $"Đã quét lại \"{model.Name}\" • {dir.SizeText}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Public single-row entry points that skip the selection logic of DeleteSelectionAsync.
    /// </summary>
    public Task DeleteForeverAsync(TreeNodeViewModel n) => DeleteAsync(n, true);
    public Task RecycleAsync(TreeNodeViewModel n) => DeleteAsync(n, false);

    /// <summary>
    /// Refuses blocked rows and running scans, asks for confirmation with risk and cloud-sync
    /// warnings, then calls the file service. Success removes the row in place and selects a
    /// neighbour. On failure the disk decides: a vanished path removes the row, a partial directory
    /// deletion rescans that branch, and then cancellation or an error is reported.
    /// </summary>
    private async Task DeleteAsync(TreeNodeViewModel n, bool forever)
    {
        var blocked = DeletePolicy.GetBlockReason(n.Model);
        if (blocked is not null)
        {
            _dialogs.ShowMessage("Không thể xóa", blocked, DialogTone.Warning);
            return;
        }
        if (IsScanning)
        {
            _dialogs.ShowMessage("Đang quét", "Hãy đợi quét xong (hoặc bấm DỪNG) rồi xóa, để cây thư mục không bị lệch với ổ đĩa.", DialogTone.Info);
            return;
        }

        // Caution level adds a warning, a Warning tone for recycling and an extra acknowledgement
        // line.
        var isYellow = n.Model.RiskLevel == RiskLevel.Caution;
        var insideOneDrive = IsInCloudFolder(n.Model);

        var warning = isYellow ? "Mục được đánh dấu THẬN TRỌNG (vàng): xóa có thể ảnh hưởng ứng dụng, dữ liệu cache hoặc bộ cài đặt." : null;
        // Sync clients treat local deletions as user intent, in both modes: the file leaves
        // the device and, once synced, the cloud copy too.
        if (insideOneDrive)
        {
            warning = (warning is null ? "" : warning + Environment.NewLine + Environment.NewLine)
                      + "Mục này nằm trong thư mục OneDrive: xóa ở đây cũng xóa bản trên đám mây và trên các máy đồng bộ khác.";
        }
        // Permanent deletion always uses the Danger tone and an acknowledgement; recycling a
        // normal-level row needs no acknowledgement.
        var req = new ConfirmRequest
        {
            Title = forever ? "Xóa vĩnh viễn?" : "Chuyển vào Thùng rác?",
            Message = forever
                ? "Mục này sẽ bị xóa khỏi ổ đĩa, KHÔNG qua Thùng rác và không thể khôi phục."
                : "Bạn có thể khôi phục lại mục này từ Thùng rác của Windows.",
            Tone = forever ? DialogTone.Danger : isYellow ? DialogTone.Warning : DialogTone.Info,
            ConfirmText = forever ? "Xóa vĩnh viễn" : "Chuyển vào Thùng rác",
            Details = Describe(n),
            Warning = warning,
            AcknowledgeText = forever ? "Tôi hiểu thao tác này không thể hoàn tác."
                : isYellow ? "Tôi đã kiểm tra và vẫn muốn xóa mục thận trọng này."
                : null,
        };
        if (!_dialogs.Confirm(req))
        {
            return;
        }

        // IsBusy is reset in finally, so an exception from the service reaches Run's handler with
        // the flag already cleared.
        IsBusy = true;
        Status = (forever ? $"Đang xóa vĩnh viễn \"{n.Name}\"…" : $"Đang chuyển \"{n.Name}\" vào Thùng rác…");
        FileOperationResult r;
        try
        {
            r = forever ? await _ops.DeleteForeverAsync(n.Model, CancellationToken.None) : await _ops.RecycleAsync(n.Model, CancellationToken.None);
        }
        finally
        {
            IsBusy = false;
        }

        if (r.Success)
        {
            // The size text is read before removal, while the row still shows its size.
            var sizeText = n.SizeText;
            RemoveInPlace(n);
            Status = forever
                ? $"Đã xóa vĩnh viễn \"{n.Name}\" ({sizeText}) • nhấn LÀM MỚI khi muốn quét lại toàn bộ."
                : $"Đã chuyển \"{n.Name}\" ({sizeText}) vào Thùng rác • giữ nguyên vị trí xem.";
            return;
        }

        // Reconcile with disk truth: if the files are gone the row is stale regardless.
        if (!PathExists(n.Model))
        {
            RemoveInPlace(n);
        }
        else if (r.Partial && n.Model.IsDirectory)
        {
            // A partial deletion may still have removed most children. Reconcile this one branch
            // instead of leaving stale descendants until the next manual scan.
            await RefreshBranchAsync(n);
        }
        // Cancellation is reported after the reconciliation above, so rows removed or rescanned
        // there stay that way.
        if (r.Cancelled)
        {
            Status = $"Đã hủy xóa “{n.Name}”.";
            return;
        }

        Status = $"Không xóa được \"{n.Name}\"";
        _dialogs.ShowMessage(forever ? "Không xóa được" : "Không chuyển được vào Thùng rác", r.Error ?? "Thao tác thất bại.", DialogTone.Danger);
    }

    /// <summary>
    /// Checks the node and every ancestor for a directory whose name equals the sync-client folder
    /// name or starts with it followed by " - ", ignoring case.
    /// </summary>
    private static bool IsInCloudFolder(FileSystemNode n)
    {
        for (var p = n; p is not null; p = p.Parent)
        {
            if (p.IsDirectory && (p.Name.Equals("OneDrive", StringComparison.OrdinalIgnoreCase)
                                  || p.Name.StartsWith("OneDrive - ", StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Fast presence probe for stale rows (no allocation-heavy enumeration).</summary>
    private static bool PathExists(FileSystemNode n)
    {
        // Looks up the path with the node's own directory-or-file kind.
        try
        {
            return n.IsDirectory ? Directory.Exists(n.FullPath) : File.Exists(n.FullPath);
        }
        catch
        {
            return true; // unknown — keep the row and let a rescan decide
        }
    }

    /// <summary>
    /// Name, path, size, contents (directories only), type and risk label rows for the confirmation
    /// dialog.
    /// </summary>
    private IReadOnlyList<KeyValuePair<string, string>> Describe(TreeNodeViewModel n)
    {
        var list = new List<KeyValuePair<string, string>>
        {
            new("Tên", n.Name), new("Đường dẫn", n.Path), new("Dung lượng", n.SizeText)
        };

        if (n.Model.IsDirectory)
        {
            list.Add(new("Nội dung", $"{n.Model.DescendantFileCount.ToString("N0", Culture)} tệp • {n.Model.DescendantFolderCount.ToString("N0", Culture)} thư mục"));
        }

        list.Add(new("Loại", n.FileType));
        list.Add(new("Mức an toàn", RiskText(n.Model.RiskLevel)));
        return list;
    }

    /// <summary>
    /// Caution, Protected and Critical each get a label; any other value gets the normal label.
    /// </summary>
    public static string RiskText(RiskLevel r) => r switch
    {
        RiskLevel.Caution => "Thận trọng (vàng)",
        RiskLevel.Protected => "Không được xóa (cam)",
        RiskLevel.Critical => "Hệ thống quan trọng (đỏ)",
        _ => "Bình thường"
    };

    /// <summary>Removes a node from the tree, adjusts ancestor totals, keeps context.</summary>
    private void RemoveInPlace(TreeNodeViewModel n, bool select = true)
    {
        // Deleting a folder takes any selected descendant with it.
        foreach (var m in _multi.Where(m => ReferenceEquals(m, n) || IsAncestor(n.Model, m.Model)).ToList())
        {
            _multi.Remove(m);
            m.IsMultiSelected = false;
        }
        // Hard-link rows subtract no bytes, matching the selection totals, which leave them out
        // too.
        var bytes = n.Model.IsHardLink ? 0L : n.Model.SizeBytes;
        var alloc = n.Model.IsHardLink ? 0L : n.Model.AllocatedBytes;
        // A file counts as one file; a folder removes its descendant files and itself plus its
        // descendant folders. A folder with 3 files and 2 subfolders gives files 3 and folders 3.
        var files = n.Model.IsDirectory ? n.Model.DescendantFileCount : 1;
        var folders = n.Model.IsDirectory ? (1 + n.Model.DescendantFolderCount) : 0;
        var parentVm = n.Parent;

        // The root row has no parent, so the whole tree and summary are cleared.
        if (parentVm is null)
        {
            RootNodes.Remove(n);
            SelectedNode = null;
            SummaryText = string.Empty;
            RaiseCommands();
            return;
        }

        var siblings = parentVm.Children;
        var idx = siblings.IndexOf(n);
        // Next sibling first, else previous sibling, else the parent; removing the last of three
        // children picks the middle one.
        var fallback = (idx + 1 < siblings.Count) ? siblings[idx + 1] : (idx > 0 ? siblings[idx - 1] : parentVm);

        n.IsSelected = false;
        parentVm.RemoveChild(n);
        // Totals are reduced from the parent up to the root, each clamped at zero.
        for (var p = parentVm.Model; p != null; p = p.Parent)
        {
            p.SizeBytes = Math.Max(0, p.SizeBytes - bytes);
            p.AllocatedBytes = Math.Max(0, p.AllocatedBytes - alloc);
            p.DescendantFileCount = Math.Max(0, p.DescendantFileCount - files);
            p.DescendantFolderCount = Math.Max(0, p.DescendantFolderCount - folders);
        }
        // Containment flags are recomputed after totals, from the parent upward.
        TreeAggregator.RefreshContainmentUpwards(parentVm.Model);

        UpdateAncestors(parentVm);
        UpdateSummary();
        // Guard so the removed row is never the one selected.
        if (ReferenceEquals(fallback, n))
        {
            fallback = parentVm;
        }
        // Batch deletion passes select: false and picks one successor for the whole batch.
        if (select)
        {
            Select(fallback, true);
        }
    }

    /// <summary>
    /// From the given row up to the root, each row refreshes its text, recomputes its children's
    /// percentages and is resorted within its parent, since its size changed.
    /// </summary>
    private static void UpdateAncestors(TreeNodeViewModel from)
    {
        for (TreeNodeViewModel? cur = from; cur is not null; cur = cur.Parent)
        {
            cur.Refresh();
            cur.RefreshChildrenPercent();
            cur.Parent?.ResortChild(cur);
        }
    }

    /// <summary>
    /// Rebuilt from the root row's current totals; empty when there is no tree.
    /// </summary>
    private void UpdateSummary()
    {
        var root = RootNodes.FirstOrDefault();
        SummaryText = root is null ? string.Empty : $"{root.SizeText} • {root.Model.DescendantFileCount.ToString("N0", Culture)} tệp • {root.Model.DescendantFolderCount.ToString("N0", Culture)} thư mục";
    }

    /// <summary>
    /// Refuses blocked rows and running scans, prompts with name validation and a duplicate check
    /// among siblings, calls the file service, then updates names, paths and risk in place without
    /// a rescan.
    /// </summary>
    public async Task RenameAsync(TreeNodeViewModel n)
    {
        var blocked = DeletePolicy.GetBlockReason(n.Model);
        if (blocked is not null)
        {
            _dialogs.ShowMessage("Không thể đổi tên", blocked, DialogTone.Warning);
            return;
        }
        if (IsScanning)
        {
            _dialogs.ShowMessage("Đang quét", "Hãy đợi quét xong (hoặc bấm DỪNG) rồi đổi tên.", DialogTone.Info);
            return;
        }

        // The sibling list includes n itself; the duplicate check skips names equal to the current
        // name ignoring case, so a case-only rename such as "report" to "Report" is allowed.
        var siblings = n.Parent?.Model.ChildNodes;
        var newName = _dialogs.Prompt("Đổi tên", $"Tên mới cho \"{n.Name}\":", n.Name, s =>
        {
            var v = FileNameRules.Validate(s);
            if (v != null)
            {
                return v;
            }
            return !s.Equals(n.Name, StringComparison.OrdinalIgnoreCase)
                && (siblings?.Any(x => x.Name.Equals(s, StringComparison.OrdinalIgnoreCase)) ?? false)
                ? "Đã có mục cùng tên trong thư mục này." : null;
        }, !n.Model.IsDirectory, "Đổi tên")?.Trim();
        // A blank result or an exactly unchanged name does nothing; a case-only change goes on to
        // the service.
        if (string.IsNullOrWhiteSpace(newName) || newName == n.Name) return;

        IsBusy = true;
        FileOperationResult r;
        try { r = await _ops.RenameAsync(n.Model, newName, CancellationToken.None); }
        finally { IsBusy = false; }
        if (!r.Success)
        {
            _dialogs.ShowMessage("Không đổi tên được", r.Error ?? "Đổi tên thất bại.", DialogTone.Danger);
            return;
        }

        // in-place update (preserve position + scroll): no Rescan
        var oldPath = n.Model.FullPath;
        // New path is the old parent directory plus the new name: "D:\Data\old\" trims to
        // "D:\Data\old" and becomes "D:\Data\new".
        var newPath = Path.Combine(Path.GetDirectoryName(oldPath.TrimEnd('\\')) ?? string.Empty, newName);
        n.Model.Name = newName;
        // Nodes with HasExplicitPath store their path, so it is rewritten here and, by prefix, in
        // their descendants.
        if (n.Model.HasExplicitPath) n.Model.FullPath = newPath;
        if (n.Model.IsDirectory) RewriteExplicitDescendantPaths(n.Model, oldPath, newPath);
        // Re-apply paths and risk classification to the renamed subtree off the UI thread.
        await Task.Run(() => TreeAggregator.ApplyPathsAndRisk(n.Model));
        TreeAggregator.RefreshContainmentUpwards(n.Model.Parent);
        n.NotifyIdentityChangedRecursive();
        n.Parent?.ResortChild(n);
        if (n.Parent is { } pv) UpdateAncestors(pv);
        // Renaming the root row also updates RootPath.
        if (n.IsRoot) RootPath = n.Model.FullPath;
        SelectedNode = n;
        // The row may have moved after the resort; bring it into view.
        RevealRequested?.Invoke(n);
        Status = $"Đã đổi tên thành \"{newName}\" • vị trí trong cây được giữ nguyên.";
    }

    /// <summary>
    /// Refuses non-directories, running scans and protected parents, prompts for a unique name,
    /// creates the folder through the service, then inserts an empty child model and row in sorted
    /// position without a rescan.
    /// </summary>
    public async Task CreateFolderAsync(TreeNodeViewModel parent)
    {
        if (!parent.Model.IsDirectory) return;
        if (IsScanning)
        {
            _dialogs.ShowMessage("Đang quét", "Hãy đợi quét xong (hoặc bấm DỪNG) rồi tạo thư mục.", DialogTone.Info);
            return;
        }
        if (!DeletePolicy.CanDelete(parent.Model.RiskLevel))
        {
            _dialogs.ShowMessage("Không thể tạo thư mục", "Không thể tạo thư mục trong vùng hệ thống được bảo vệ.", DialogTone.Warning);
            return;
        }

        var existing = parent.Model.ChildNodes;
        // Suggests "New folder", then "New folder (2)", "(3)" and so on; the validator reports an
        // invalid name first and a duplicate name second.
        var name = _dialogs.Prompt("Thư mục mới", $"Tạo thư mục mới trong \"{parent.DisplayName}\":", UniqueName(existing, "New folder"),
            s => { var v = FileNameRules.Validate(s); return v is null && existing.Any(x => x.Name.Equals(s, StringComparison.OrdinalIgnoreCase)) ? "Đã có mục cùng tên trong thư mục này." : v; }, false, "Tạo")?.Trim();
        if (string.IsNullOrWhiteSpace(name)) return;

        IsBusy = true;
        FileOperationResult r;
        try { r = await _ops.CreateFolderAsync(parent.Model, name, CancellationToken.None); }
        finally { IsBusy = false; }
        if (!r.Success)
        {
            _dialogs.ShowMessage("Không tạo được thư mục", r.Error ?? "Tạo thư mục thất bại.", DialogTone.Danger);
            return;
        }

        // in-place: add a synthetic child model and row (no rescan)
        var child = new FileSystemNode(_nextSyntheticId--, parent.Model.Id, name, true, 0, 0, DateTimeOffset.Now) { Parent = parent.Model };
        child.RiskLevel = Cytezo.Core.Classification.SystemRiskClassifier.Classify(child.FullPath, true);
        // Children lists are sorted; binary search insert keeps the invariant.
        var list = parent.Model.Children;
        // BinarySearch returns the complement of the insertion point when no equal item exists: −4
        // becomes index 3. An equal item yields its own index.
        var ins = list.BinarySearch(child, Cytezo.Core.Sorting.NodeSortComparer.Instance);
        list.Insert(ins < 0 ? ~ins : ins, child);
        // The parent and every ancestor gain one folder; sizes stay as they are because the new
        // folder is empty.
        for (var p = parent.Model; p != null; p = p.Parent) p.DescendantFolderCount++;
        // Expanded before InsertChild so the new row is shown when it is selected.
        parent.IsExpanded = true;
        var created = parent.InsertChild(child);
        UpdateAncestors(parent);
        UpdateSummary();
        Select(created, true);
        Status = $"Đã tạo thư mục \"{name}\".";
    }

    /// <summary>
    /// Tries the base name, then "(2)", "(3)" and so on until no existing name matches ignoring
    /// case.
    /// </summary>
    private static string UniqueName(IReadOnlyList<FileSystemNode> existing, string baseName)
    {
        string name = baseName; int i = 2;
        while (existing.Any(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) name = $"{baseName} ({i++})";
        return name;
    }
    /// <summary>
    /// Replaces the old prefix in every descendant that stores an explicit path: with old "D:\A"
    /// and new "D:\B", "D:\A\x.txt" becomes "D:\B\x.txt".
    /// </summary>
    private static void RewriteExplicitDescendantPaths(FileSystemNode node, string oldRoot, string newRoot)
    {
        var stack = new Stack<FileSystemNode>(node.ChildNodes);
        while (stack.Count > 0)
        {
            var n = stack.Pop();
            if (n.HasExplicitPath && n.FullPath.StartsWith(oldRoot, StringComparison.OrdinalIgnoreCase)) n.FullPath = newRoot + n.FullPath[oldRoot.Length..];
            foreach (var c in n.ChildNodes) stack.Push(c);
        }
    }

    /// <summary>
    /// Opens the focused row through the shell; any exception is shown as a warning.
    /// </summary>
    private void OpenSelected()
    {
        if (SelectedNode is not { } n)
        {
            return;
        }

        try
        {
            _shell.Open(n.Path);
        }
        catch (Exception ex)
        {
            _dialogs.ShowMessage("Không mở được", ex.Message, DialogTone.Warning);
        }
    }

    /// <summary>
    /// Focuses the row without scrolling it into view, then opens it.
    /// </summary>
    public void OpenNode(TreeNodeViewModel n)
    {
        Select(n, false);
        OpenSelected();
    }

    private void OpenLocation()
    {
        if (SelectedNode is not { } n)
        {
            return;
        }
        try
        {
            // The directory flag tells the shell action whether the path itself is a folder.
            _shell.OpenLocation(n.Path, n.Model.IsDirectory);
        }
        catch (Exception ex)
        {
            _dialogs.ShowMessage("Không mở được vị trí", ex.Message, DialogTone.Warning);
        }
    }

    /// <summary>
    /// One path is copied as is; several are joined one per line in SelectedNodes order.
    /// </summary>
    private void CopyPath()
    {
        var selected = SelectedNodes;
        if (selected.Count == 0)
        {
            return;
        }

        if (selected.Count > 1)
        {
            // Paste-ready list of every selected path, one per line.
            try
            {
                _shell.CopyText(string.Join(Environment.NewLine, selected.Select(n => n.Path)));
                Status = $"Đã sao chép {selected.Count.ToString("N0", Culture)} đường dẫn.";
            }
            catch (Exception ex)
            {
                _dialogs.ShowMessage("Không sao chép được", ex.Message, DialogTone.Warning);
            }
            return;
        }

        var node = selected[0];
        try
        {
            _shell.CopyText(node.Path);
            Status = $"Đã sao chép đường dẫn: {node.Path}";
        }
        catch (Exception ex)
        {
            _dialogs.ShowMessage("Không sao chép được", ex.Message, DialogTone.Warning);
        }
    }

    /// <summary>
    /// Opens the shell properties for the focused row; exceptions are shown as warnings.
    /// </summary>
    private void ShowProperties()
    {
        if (SelectedNode is not { } n)
        {
            return;
        }
        try
        {
            _shell.ShowProperties(n.Path);
        }
        catch (Exception ex)
        {
            _dialogs.ShowMessage("Không mở được Thuộc tính", ex.Message, DialogTone.Warning);
        }
    }

    /// <summary>
    /// Suggests a file name from the root's display name and the current time, then resolves type
    /// names and writes the CSV off the UI thread while status shows the row count.
    /// </summary>
    public async Task ExportAsync()
    {
        var root = RootNodes.FirstOrDefault()?.Model;
        if (root is null)
        {
            _dialogs.ShowMessage("Chưa có dữ liệu", "Hãy quét một ổ đĩa hoặc thư mục trước khi xuất CSV.", DialogTone.Info);
            return;
        }

        var display = QuickPreviewBuilder.DisplayNameOf(root.FullPath);
        // Non-alphanumerics become underscores and outer ones are trimmed: a display name like
        // "Local Disk (C:)" gives "Local_Disk__C"; an empty result falls back to "scan".
        var safe = new string(display.Select(ch => char.IsLetterOrDigit(ch) ? ch : '_').ToArray()).Trim('_');
        var file = _dialogs.PickSaveFile($"Cytezo-{(safe.Length == 0 ? "scan" : safe)}-{DateTime.Now:yyyyMMdd-HHmm}.csv", "CSV (*.csv)|*.csv");
        if (file is null)
        {
            return;
        }

        IsBusy = true;
        Status = "Đang xuất CSV…";
        try
        {
            // Resolve the Type column once per distinct extension, on one STA thread, instead of
            // once per row.
            var extensions = await Task.Run(() => Retry(() => CollectExtensions(root)));
            var (typeNames, folderType) = await RunOnStaThread(() =>
            {
                var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var ext in extensions)
                {
                    names[ext] = TypeNameForExtension(ext);
                }
                // The folder type is looked up with the directory flag and falls back to a fixed
                // label.
                return (names, FolderType: SafeShellTypeName("folder", true) ?? "File folder");
            });
            // Created on the UI thread, so row-count reports are posted back there.
            var progress = new Progress<long>(rows =>
                Status = $"Đang xuất CSV… {rows.ToString("N0", Culture)} dòng");
            var count = await Task.Run(() =>
            {
                // Overwrites the file; Encoding.UTF8 makes StreamWriter write a byte-order mark
                // first, and the buffer is 64 KB.
                using var writer = new StreamWriter(file, false, Encoding.UTF8, 65536);
                // The type callback gives directories the folder type and files the shell name for
                // their extension, or the built-in label when that extension is not in the
                // dictionary.
                return CsvExporter.Export(root, writer, n =>
                {
                    if (n.IsDirectory)
                    {
                        return folderType;
                    }
                    var ext = Path.GetExtension(n.Name);
                    return typeNames.TryGetValue(ext, out var tn)
                        ? tn
                        : FileTypeClassifier.GetDisplayLabel(n);
                }, progress, CancellationToken.None);
            });
            Status = $"Đã xuất {count.ToString("N0", Culture)} dòng → {file}";
        }
        catch (Exception ex)
        {
            LogService.Error("Export CSV", ex);
            Status = "Xuất CSV thất bại";
            _dialogs.ShowMessage("Không xuất được CSV", ex.Message, DialogTone.Danger);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Unique extensions of all files under <paramref name="root"/>, iterative and
    /// cheap — the CSV Type resolves once per extension, not once per row.</summary>
    private static HashSet<string> CollectExtensions(FileSystemNode root)
    {
        // Path.GetExtension returns "" for names without an extension, so those share one key;
        // case-insensitive comparison makes ".JPG" and ".jpg" one entry.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var stack = new Stack<FileSystemNode>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var n = stack.Pop();
            if (!n.IsDirectory)
            {
                set.Add(Path.GetExtension(n.Name));
            }
            foreach (var c in n.ChildNodes)
            {
                stack.Push(c);
            }
        }
        return set;
    }

    /// <summary>The Explorer Type for a file with the given extension, falling back to the
    /// built-in label when the shell gives none.</summary>
    private static string TypeNameForExtension(string ext)
    {
        return SafeShellTypeName("file" + ext, false)
               ?? FileTypeClassifier.GetDisplayLabel(new FileSystemNode(0, 0, "file" + ext, false, 0, 0, DateTimeOffset.UnixEpoch));
    }

    /// <summary>
    /// Any exception from the shell lookup becomes null so callers fall back to the built-in label.
    /// </summary>
    private static string? SafeShellTypeName(string name, bool dir)
    {
        try { return TreeNodeViewModel.Icons.GetTypeName(name, dir, false); }
        catch { return null; }
    }

    /// <summary>
    /// An empty query closes the panel. Otherwise the previous search is cancelled, the tree is
    /// searched on a pool thread, and results are listed unless a newer search started meanwhile.
    /// </summary>
    private async Task SearchAsync()
    {
        var query = SearchText.Trim();
        if (query.Length == 0)
        {
            IsSearchOpen = false;
            SearchResults.Clear();
            return;
        }

        var root = RootNodes.FirstOrDefault()?.Model;
        if (root is null)
        {
            return;
        }

        _searchCts?.Cancel();
        var cts = new CancellationTokenSource();
        _searchCts = cts;

        SearchTitle = $"Đang tìm \"{query}\"…";
        SearchResults.Clear();
        IsSearchOpen = true;

        try
        {
            // The token also goes to Task.Run, so a search cancelled before it starts throws
            // OperationCanceledException, which is caught below.
            var outcome = await Task.Run(() => Retry(() => TreeSearch.Find(root, query, MaxSearchResults, cts.Token)), cts.Token);
            // A newer search may have cancelled this one while it ran; its results are then
            // dropped.
            if (cts.IsCancellationRequested)
            {
                return;
            }
            FillResults(outcome.Items, root);
            // Reports no matches, or the total count with a note when the list was cut to
            // MaxSearchResults.
            SearchTitle = outcome.TotalMatches == 0
                ? $"Không tìm thấy \"{query}\" trong {root.FullPath}"
                : $"{outcome.TotalMatches.ToString("N0", Culture)} kết quả cho \"{query}\"" + (outcome.Truncated ? $" • hiển thị {MaxSearchResults} mục lớn nhất" : "");
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Same pattern as SearchAsync with no query: cancel the previous run, search on a pool thread,
    /// then list the biggest files.
    /// </summary>
    private async Task LargestFilesAsync()
    {
        var root = RootNodes.FirstOrDefault()?.Model;
        if (root is null)
        {
            return;
        }

        _searchCts?.Cancel();
        var cts = new CancellationTokenSource();
        _searchCts = cts;

        SearchTitle = "Đang tìm các tệp lớn nhất…";
        SearchResults.Clear();
        IsSearchOpen = true;

        try
        {
            var outcome = await Task.Run(() => Retry(() => TreeSearch.LargestFiles(root, MaxSearchResults, cts.Token)), cts.Token);
            if (cts.IsCancellationRequested)
            {
                return;
            }
            FillResults(outcome.Items, root);
            // Shows the smaller of the cap and the total, e.g. 300 when 12,000 files exist.
            SearchTitle = $"{Math.Min(MaxSearchResults, outcome.TotalMatches)} tệp lớn nhất trong {root.FullPath}";
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>Runs <paramref name="work"/> on a dedicated background STA thread, as shell
    /// type-name lookups require.</summary>
    private static Task<T> RunOnStaThread<T>(Func<T> work)
    {
        // RunContinuationsAsynchronously keeps awaiting code from resuming on the STA thread
        // inside SetResult; an exception from work faults the task instead of killing the thread.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new System.Threading.Thread(() =>
        {
            try { tcs.SetResult(work()); }
            catch (Exception ex) { tcs.SetException(ex); }
        })
        { IsBackground = true, Name = "Cytezo shell type names" };
        // The apartment state must be set before Start for it to apply.
        thread.SetApartmentState(System.Threading.ApartmentState.STA);
        thread.Start();
        return tcs.Task;
    }

    /// <summary>
    /// Location is the parent's full path; the type comes from the shell, falling back to the
    /// built-in label on null or exception, and a failed icon lookup leaves the icon null.
    /// </summary>
    private void FillResults(IReadOnlyList<FileSystemNode> items, FileSystemNode root)
    {
        SearchResults.Clear();
        foreach (var n in items)
        {
            var location = n.Parent?.FullPath ?? string.Empty;
            string type;
            try
            {
                type = TreeNodeViewModel.Icons.GetTypeName(n.Name, n.IsDirectory, false) ?? FileTypeClassifier.GetDisplayLabel(n);
            }
            catch
            {
                type = FileTypeClassifier.GetDisplayLabel(n);
            }

            ImageSource? icon;
            try
            {
                icon = TreeNodeViewModel.Icons.GetIcon(n.Name, n.IsDirectory, false);
            }
            catch
            {
                icon = null;
            }

            SearchResults.Add(new SearchResultItem(n, location, type, icon));
        }
    }

    // Drives / nav
    public async Task RefreshDrivesAsync()
    {
        // DriveInfo calls can block for seconds when a mapped network drive is unreachable,
        // so both this and UpdateDriveUsageAsync run off the UI thread.
        var prepared = await Task.Run(() =>
        {
            var rows = new List<(string Root, string Title, string Detail, double Fraction)>();
            foreach (var d in SafeDrives())
            {
                try
                {
                    if (d.DriveType is not DriveType.Fixed and not DriveType.Removable and not DriveType.Network)
                        continue;          // skip CD-ROM / RAM / unknown / no-media ghost entries
                    if (!d.IsReady) continue; // empty flash reader / disconnected mapping
                    var letter = d.Name.TrimEnd('\\');
                    var label = string.IsNullOrWhiteSpace(d.VolumeLabel)
                        ? (d.DriveType == DriveType.Fixed ? "Ổ cục bộ" : d.DriveType == DriveType.Removable ? "Ổ di động" : "Ổ mạng")
                        : d.VolumeLabel;
                    var total = d.TotalSize;
                    var free = d.AvailableFreeSpace;
                    // Used share counts all free space, while the detail text shows space
                    // available to the current user. With 500 GB total and 125 GB free the
                    // fraction is 0.75.
                    var fraction = total > 0 ? (double)(total - d.TotalFreeSpace) / total : 0d;
                    rows.Add((d.Name, $"{label} ({letter})", $"Trống {TreeNodeViewModel.FormatSize(free)} / {TreeNodeViewModel.FormatSize(total)} • {d.DriveFormat}", fraction));
                }
                catch
                {
                    // Skip this drive if any property read throws.
                }
            }
            return rows;
        });

        // After the await the list is rebuilt on the calling context, the UI thread when invoked
        // from it.
        Drives.Clear();
        foreach (var (root, title, detail, fraction) in prepared)
        {
            ImageSource? icon;
            try
            {
                // Icons are resolved on the UI thread (shell COM objects must not leak out of an STA).
                icon = TreeNodeViewModel.Icons.GetIcon(root, true, true);
            }
            catch
            {
                icon = null;
            }
            Drives.Add(new DriveItem { Root = root, Title = title, Detail = detail, UsedFraction = fraction, Icon = icon });
        }
    }

    /// <summary>
    /// Any exception from enumerating drives yields an empty list instead of failing the refresh.
    /// </summary>
    private static DriveInfo[] SafeDrives()
    {
        try
        {
            return DriveInfo.GetDrives();
        }
        catch
        {
            return Array.Empty<DriveInfo>();
        }
    }

    /// <summary>
    /// Reads the usage of the drive holding root on a pool thread; UNC paths, empty roots and
    /// drives that are not ready give no usage. The label uses the volume label and letter, or a
    /// generic label with the letter.
    /// </summary>
    private async Task UpdateDriveUsageAsync(string root)
    {
        var usage = await Task.Run(() =>
        {
            try
            {
                var r = Path.GetPathRoot(root);
                if (string.IsNullOrEmpty(r) || r.StartsWith(@"\\", StringComparison.Ordinal))
                {
                    return ((string Label, string Text, double Fraction)?)null;
                }
                var di = new DriveInfo(r);
                if (!di.IsReady)
                {
                    return null;
                }
                var total = di.TotalSize;
                var free = di.TotalFreeSpace;
                var used = total - free;
                var label = string.IsNullOrWhiteSpace(di.VolumeLabel) ? $"Ổ {r.TrimEnd('\\')}" : $"{di.VolumeLabel} ({r.TrimEnd('\\')})";
                // Fraction is used over total, 0 when the total is zero.
                return ((string Label, string Text, double Fraction)?)(label,
                    $"Đã dùng {TreeNodeViewModel.FormatSize(used)} / {TreeNodeViewModel.FormatSize(total)} • Trống {TreeNodeViewModel.FormatSize(free)}",
                    total > 0 ? (double)used / total : 0d);
            }
            catch
            {
                return null;
            }
        });

        // A newer scan (or a switch to a different root) may have started while we
        // were reading the drive info — never let a stale result overwrite it.
        if (!string.Equals(RootPath, root, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // No usage clears the label, text and bar.
        if (usage is { } u)
        {
            DriveLabel = u.Label;
            DriveUsageText = u.Text;
            DriveUsedFraction = u.Fraction;
        }
        else
        {
            DriveLabel = string.Empty;
            DriveUsageText = string.Empty;
            DriveUsedFraction = 0;
        }
    }

    /// <summary>
    /// Fire-and-forget wrapper: any exception, including cancellation, is logged, IsBusy is reset
    /// and the message is shown.
    /// </summary>
    private void Run(Func<Task> action)
    {
        _ = Core();
        async Task Core()
        {
            try { await action(); }
            catch (Exception ex) { LogService.Error("Command", ex); IsBusy = false; _dialogs.ShowMessage("Đã xảy ra lỗi", ex.Message, DialogTone.Danger); }
        }
    }

    /// <summary>
    /// Re-evaluates CanExecute of the commands whose predicate depends on scan, busy, selection or
    /// tree state.
    /// </summary>
    private void RaiseCommands()
    {
        foreach (var c in new[] { RefreshCommand, StopCommand, ScanSelectedCommand,
                RefreshBranchCommand, DeleteForeverCommand, RecycleCommand,
                OpenCommand, OpenLocationCommand, CopyPathCommand, PropertiesCommand,
                RenameCommand, NewFolderCommand, ExportCommand, LargestFilesCommand })
            (c as RelayCommand)?.Raise();
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName supplies the calling property's name, so setters call OnProp without
    /// arguments.
    /// </summary>
    private void OnProp([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new(n));
    /// <summary>
    /// With several highlighted rows, visible ones come first in display order, then any
    /// highlighted rows not currently visible; otherwise the focused row alone, or an empty list.
    /// </summary>
    public IReadOnlyList<TreeNodeViewModel> SelectedNodes => _multi.Count > 1 ? VisibleRows().Where(_multi.Contains).Concat(_multi.Where(n => !VisibleRows().Contains(n))).ToList() : SelectedNode is null ? Array.Empty<TreeNodeViewModel>() : new[] { SelectedNode };
    /// <summary>
    /// Falls back to the focused row when nothing is highlighted.
    /// </summary>
    public int SelectedCount => _multi.Count > 0 ? _multi.Count : (SelectedNode is null ? 0 : 1);
    public bool HasMultiSelection => _multi.Count > 1;

    /// <summary>
    /// Created lazily on first access and then reused.
    /// </summary>
    public ICommand SelectAllCommand => _selectAll ??= new RelayCommand(_ => SelectAllVisible(), _ => RootNodes.Count > 0);
    /// <summary>
    /// Replaces the highlighted set with n, makes it the anchor and focuses it.
    /// </summary>
    public void SelectOnly(TreeNodeViewModel n) { SetMulti(new[] { n }); _anchor = n; FocusNode(n); }
    public void ToggleSelection(TreeNodeViewModel n)
    {
        // When nothing is highlighted yet but another row has focus, that row joins first so the
        // toggle extends the current selection.
        if (_multi.Count == 0 && SelectedNode is { } prev && !ReferenceEquals(prev, n)) AddToSelection(prev);
        // Removing the focused row moves focus to a remaining member, whichever the set enumerates
        // first, or to null; otherwise only the change notifications fire.
        if (_multi.Remove(n)) { n.IsMultiSelected = false; _anchor = n; if (ReferenceEquals(SelectedNode, n)) FocusNode(_multi.FirstOrDefault()); else RaiseSelectionChanged(); return; }
        AddToSelection(n); _anchor = n; FocusNode(n);
    }
    public void SelectRange(TreeNodeViewModel to, bool additive)
    {
        var rows = VisibleRows();
        // Start is the anchor if visible, else the focused row if visible, else the target itself.
        var from = _anchor != null && rows.Contains(_anchor) ? _anchor : (SelectedNode != null && rows.Contains(SelectedNode) ? SelectedNode : to);
        int i = rows.IndexOf(from), j = rows.IndexOf(to);
        if (i < 0 || j < 0) { SelectOnly(to); return; }
        // Inclusive range in display order: anchor at index 2 and target at index 5 selects
        // indexes 2 to 5, four rows.
        var range = rows.Skip(Math.Min(i, j)).Take(Math.Abs(i - j) + 1);
        // Additive mode unions the range with the current set; otherwise the range replaces it.
        // The anchor stays at the start.
        SetMulti(additive ? _multi.Concat(range).ToList() : range);
        _anchor = from; FocusNode(to);
    }
    /// <summary>Applies a lasso band: the touched rows plus the selection the gesture started from.</summary>
    public void SetLassoSelection(IEnumerable<TreeNodeViewModel> touched, IReadOnlyCollection<TreeNodeViewModel> baseSelection)
    {
        // The union of touched rows and the starting selection replaces the set.
        var target = new HashSet<TreeNodeViewModel>(touched);
        if (baseSelection != null) target.UnionWith(baseSelection);
        SetMulti(target);
        // Focus moves only when the focused row is outside the target, to any member or to null
        // when the target is empty.
        if (SelectedNode is null || !target.Contains(SelectedNode))
            FocusNode(target.FirstOrDefault());
    }
    /// <summary>
    /// Returns a copy, so later selection changes do not alter it.
    /// </summary>
    public IReadOnlyCollection<TreeNodeViewModel> SnapshotSelection() => _multi.Count > 0 ? _multi.ToList() : (SelectedNode is null ? Array.Empty<TreeNodeViewModel>() : new[] { SelectedNode });
    public void SelectAllVisible()
    {
        // Highlights every visible row; focus moves to the first row only when nothing is focused.
        var rows = VisibleRows(); if (rows.Count == 0) return; SetMulti(rows); if (SelectedNode is null) FocusNode(rows[0]);
        Status = $"Đã chọn {rows.Count.ToString("N0", Culture)} mục đang hiển thị.";
    }
    /// <summary>
    /// Pre-order walk that pushes children in reverse so they pop in display order, and descends
    /// only into expanded rows. Root expanded with A (expanded, child A1) and B gives root, A, A1,
    /// B.
    /// </summary>
    public List<TreeNodeViewModel> VisibleRows()
    {
        var rows = new List<TreeNodeViewModel>(); var stack = new Stack<TreeNodeViewModel>();
        for (int i = RootNodes.Count - 1; i >= 0; i--) stack.Push(RootNodes[i]);
        while (stack.Count > 0) { var n = stack.Pop(); rows.Add(n); if (!n.IsExpanded) continue; var kids = n.RealizedChildren.ToList(); for (int i = kids.Count - 1; i >= 0; i--) stack.Push(kids[i]); }
        return rows;
    }
    /// <summary>
    /// Clears IsSelected on the previously focused row and sets it on the new one; the highlighted
    /// set is not touched. The flag is reset in finally before notifications go out.
    /// </summary>
    public void FocusNode(TreeNodeViewModel? n) { _focusing = true; try { if (_selected != null && !ReferenceEquals(_selected, n)) _selected.IsSelected = false; _selected = n; if (n != null) n.IsSelected = true; } finally { _focusing = false; } RaiseSelectionChanged(); }
    public bool IsFocusing => _focusing;
    /// <summary>
    /// HashSet.Add returns false for a row already present, leaving its flag alone.
    /// </summary>
    private void AddToSelection(TreeNodeViewModel n) { if (_multi.Add(n)) n.IsMultiSelected = true; }
    private void SetMulti(IEnumerable<TreeNodeViewModel> nodes)
    {
        // A HashSet argument is used as it is; other sequences are copied into a new set.
        var target = nodes as HashSet<TreeNodeViewModel> ?? new HashSet<TreeNodeViewModel>(nodes);
        // Rows leaving the set lose their flag; the list is snapshotted because _multi is modified
        // in the loop.
        foreach (var old in _multi.Where(o => !target.Contains(o)).ToList()) { _multi.Remove(old); old.IsMultiSelected = false; }
        foreach (var n in target) AddToSelection(n);
        RaiseSelectionChanged();
    }
    /// <summary>
    /// Also drops the range anchor.
    /// </summary>
    private void ClearMultiSelection() { foreach (var n in _multi) n.IsMultiSelected = false; _multi.Clear(); _anchor = null; }
    private void RaiseSelectionChanged()
    {
        // Every property derived from the selection is notified, then command enablement is
        // re-evaluated.
        OnProp(nameof(SelectedNode)); OnProp(nameof(SelectedNodes)); OnProp(nameof(SelectedCount)); OnProp(nameof(HasMultiSelection));
        OnProp(nameof(CanDelete)); OnProp(nameof(CanModify)); OnProp(nameof(CanCreateFolder)); OnProp(nameof(SelectedInfo)); OnProp(nameof(SelectedBlockReason)); RaiseCommands();
    }

    /// <summary>Outermost selected containers only — deleting a folder takes everything
    /// selected inside it along, so nested picks are dropped to avoid double-counting.</summary>
    private List<TreeNodeViewModel> TopLevelSelection(IReadOnlyList<TreeNodeViewModel> selected)
    {
        // Keeps only rows with no selected ancestor: selecting D:\A, D:\A\b.txt and D:\C leaves
        // D:\A and D:\C.
        var models = new HashSet<FileSystemNode>(selected.Select(s => s.Model));
        return selected.Where(s =>
        {
            for (var p = s.Model.Parent; p != null; p = p.Parent)
            {
                if (models.Contains(p))
                {
                    return false;
                }
            }
            return true;
        }).ToList();
    }

    /// <summary>Deletes the current selection, single or multiple.</summary>
    public async Task DeleteSelectionAsync(bool forever)
    {
        // Zero rows does nothing and one row takes the single-row path; several rows lose nested
        // picks and go to batch deletion.
        var sel = SelectedNodes;
        if (sel.Count <= 1)
        {
            if (sel.Count == 1)
            {
                await DeleteAsync(sel[0], forever);
            }
            return;
        }
        await DeleteManyAsync(TopLevelSelection(sel), forever);
    }

    /// <summary>Batch deletion of a multi-selection: one confirmation, one aggregated result,
    /// blocked rows skipped (never deleted), and in-place removal of the deleted rows.</summary>
    private async Task DeleteManyAsync(List<TreeNodeViewModel> items, bool forever)
    {
        // Refuses during a scan, splits blocked rows off, confirms once with totals and warnings,
        // then deletes one row at a time, removing each success in place, and finally selects one
        // successor and reports an aggregate status.
        if (IsScanning)
        {
            _dialogs.ShowMessage("Đang quét", "Hãy đợi quét xong (hoặc bấm DỪNG) rồi xóa, để cây thư mục không bị lệch với ổ đĩa.", DialogTone.Info);
            return;
        }
        // Rows with any block reason are skipped; Except uses reference equality of the row
        // objects.
        var deletable = items.Where(n => DeletePolicy.GetBlockReason(n.Model) == null).ToList();
        var skipped = items.Except(deletable).ToList();
        if (deletable.Count == 0)
        {
            // Up to six skipped rows are listed with their reasons.
            var details = string.Join(Environment.NewLine, skipped.Take(6).Select(b => $"• {b.Name}: {DeletePolicy.GetBlockReason(b.Model)}"));
            _dialogs.ShowMessage("Không thể xóa", $"Không có mục nào trong vùng chọn được phép xóa.{Environment.NewLine}{Environment.NewLine}{details}", DialogTone.Warning);
            return;
        }
        // One deletable row and nothing skipped takes the single-row flow with its own dialog.
        if (deletable.Count == 1 && skipped.Count == 0)
        {
            await DeleteAsync(deletable[0], forever);
            return;
        }

        var dirCount = deletable.Count(t => t.Model.IsDirectory);
        var fileCount = deletable.Count - dirCount;
        // Hard links are left out and negative sizes clamped, as in SelectedInfo.
        var totalBytes = deletable.Where(t => !t.Model.IsHardLink).Sum(t => Math.Max(0, t.Model.SizeBytes));
        var hasYellow = deletable.Any(t => t.Model.RiskLevel == RiskLevel.Caution);
        var inCloud = deletable.Any(t => IsInCloudFolder(t.Model));
        // The first six names, then a count of the rest.
        var sample = string.Join(", ", deletable.Take(6).Select(t => t.Name)) + (deletable.Count > 6 ? $" … và {deletable.Count - 6:N0} mục khác" : "");
        var confirmDetails = new List<KeyValuePair<string, string>>
        {
            new("Đã chọn", $"{deletable.Count:N0} mục ({dirCount:N0} thư mục, {fileCount:N0} tệp)"),
            new("Tổng dung lượng", TreeNodeViewModel.FormatSize(totalBytes)),
            new("Gồm", sample)
        };
        if (skipped.Count > 0)
        {
            confirmDetails.Add(new("Bỏ qua", $"{skipped.Count:N0} mục được bảo vệ / chưa quét xong (sẽ không bị xóa)"));
        }
        string? warning = hasYellow ? "Vùng chọn có mục THẬN TRỌNG (vàng): xóa có thể ảnh hưởng ứng dụng, dữ liệu cache hoặc bộ cài đặt." : null;
        if (inCloud)
        {
            warning = (warning is null ? "" : warning + Environment.NewLine + Environment.NewLine)
                      + "Vùng chọn có mục trong thư mục OneDrive: xóa ở đây cũng xóa bản trên đám mây và trên các máy đồng bộ khác.";
        }
        var req = new ConfirmRequest
        {
            Title = forever ? $"Xóa vĩnh viễn {deletable.Count:N0} mục?" : $"Chuyển {deletable.Count:N0} mục vào Thùng rác?",
            Message = forever
                ? "Các mục này sẽ bị xóa khỏi ổ đĩa, KHÔNG qua Thùng rác và không thể khôi phục."
                : "Bạn có thể khôi phục lại các mục này từ Thùng rác của Windows.",
            Tone = forever ? DialogTone.Danger : hasYellow ? DialogTone.Warning : DialogTone.Info,
            ConfirmText = forever ? $"Xóa vĩnh viễn {deletable.Count:N0} mục" : $"Chuyển {deletable.Count:N0} mục vào Thùng rác",
            Details = confirmDetails,
            Warning = warning,
            AcknowledgeText = forever ? "Tôi hiểu thao tác này không thể hoàn tác." : hasYellow ? "Tôi đã kiểm tra và vẫn muốn xóa các mục thận trọng." : null,
        };
        if (!_dialogs.Confirm(req)) return;

        // Fallback target: the first surviving visible row after the last deleted one, else the
        // last surviving row before it.
        var rows = VisibleRows();
        var targetModels = new HashSet<FileSystemNode>(deletable.Select(t => t.Model));
        // Rows not visible map to −1; if none is visible the search starts from the top.
        int lastIdx = deletable.Select(t => rows.IndexOf(t)).DefaultIfEmpty(-1).Max();
        TreeNodeViewModel? successor = rows.Skip(lastIdx + 1).FirstOrDefault(r => !targetModels.Any(m => r.Model == m || IsAncestor(m, r.Model)))
                                       ?? rows.Take(Math.Max(0, lastIdx)).LastOrDefault(r => !targetModels.Any(m => r.Model == m || IsAncestor(m, r.Model)));

        var deleted = 0; long deletedBytes = 0;
        var errors = new List<string>();
        var cancelled = false;
        IsBusy = true;
        try
        {
            for (var i = 0; i < deletable.Count; i++)
            {
                var n = deletable[i];
                Status = $"{(forever ? "Đang xóa vĩnh viễn" : "Đang chuyển vào Thùng rác")} {i + 1}/{deletable.Count}: {n.Name}";
                FileOperationResult r = forever ? await _ops.DeleteForeverAsync(n.Model, CancellationToken.None) : await _ops.RecycleAsync(n.Model, CancellationToken.None);
                if (r.Success)
                {
                    // Only real successes add bytes; stale rows removed below count as deleted but
                    // add nothing.
                    deletedBytes += n.Model.IsHardLink ? 0L : n.Model.SizeBytes;
                    RemoveInPlace(n, select: false);
                    deleted++;
                    continue;
                }
                else if (!PathExists(n.Model))
                {
                    // Same reconciliation as a single-row failure: a path that no longer exists
                    // is stale and its row goes.
                    RemoveInPlace(n, select: false);
                    deleted++;
                    continue;
                }
                else if (r.Partial && n.Model.IsDirectory)
                {
                    // RefreshBranchAsync manages the busy flag itself.
                    IsBusy = false;
                    // The partial directory is rescanned and its row kept, and the failure is
                    // still recorded below.
                    await RefreshBranchAsync(n);
                    IsBusy = true;
                }
                // Cancellation stops the loop; remaining rows are left untouched.
                if (r.Cancelled) { cancelled = true; break; }
                // Successes and stale rows never reach this line because of the continue
                // statements.
                if (!r.Success) errors.Add($"• {n.Name}: {r.Error}");
            }
        }
        finally
        {
            IsBusy = false;
        }

        // The successor is focused when a tree remains; otherwise the highlighted set is cleared.
        if (successor != null && RootNodes.Count > 0)
        {
            Select(successor, true);
        }
        else
        {
            ClearMultiSelection();
            RaiseSelectionChanged();
        }
        var action = forever ? "Đã xóa vĩnh viễn" : "Đã chuyển vào Thùng rác";
        var skippedText = skipped.Count > 0 ? $" • bỏ qua {skipped.Count:N0} mục được bảo vệ" : "";
        var cancelledText = cancelled ? " • đã hủy phần còn lại" : "";
        // Reports deleted over attempted with the freed size, plus skipped, cancelled and error
        // counts when present.
        Status = $"{action} {deleted:N0}/{deletable.Count:N0} mục ({TreeNodeViewModel.FormatSize(deletedBytes)})" + skippedText + cancelledText + (errors.Count > 0 ? $" • {errors.Count:N0} mục lỗi" : "");
        if (errors.Count > 0)
        {
            // At most ten errors are listed, followed by a count of the rest.
            _dialogs.ShowMessage(forever ? "Một số mục không xóa được" : "Một số mục không chuyển được vào Thùng rác",
                string.Join(Environment.NewLine, errors.Take(10)) + (errors.Count > 10 ? $"{Environment.NewLine}… và {errors.Count - 10:N0} mục khác" : ""), DialogTone.Danger);
        }
    }

    /// <summary>
    /// Paths of the focused row and of expanded rows, compared ignoring case, so a rebuilt tree can
    /// be re-expanded and reselected by path.
    /// </summary>
    private sealed class ViewState
    {
        public string? Selected { get; set; }
        public HashSet<string> Expanded { get; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
