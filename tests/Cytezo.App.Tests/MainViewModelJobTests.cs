/*
 * Runs MainViewModel over the real scan coordinator, engines and file operations on a temporary
 * tree: a holds x.bin 100 and y.bin 30, plus b.bin 10 and c.txt 5, for 145 bytes. Dialogs and
 * shell calls are only recorded, and Dialogs answers from settable properties. Scans that commands
 * start are not awaited, so Until polls for their result. Each job checks both the files on disk
 * and the sizes and rows the model shows.
 */
using System.IO;
using Cytezo.App.Services;
using Cytezo.App.ViewModels;
using Cytezo.Core.Models;
using Cytezo.Core.Scanning;
using Cytezo.Platform.Windows.Operations;
using Cytezo.Platform.Windows.Scanning;

namespace Cytezo.App.Tests;

/// <summary>The window's jobs through MainViewModel over the real core, engines and file operations;
/// only the dialogs and the shell are recorded instead of shown.</summary>
public sealed class MainViewModelJobTests : IDisposable
{
    private sealed class Dialogs : IDialogService
    {
        public List<string> Messages { get; } = new();
        public List<ConfirmRequest> Confirms { get; } = new();
        public bool Answer { get; set; } = true;
        /// <summary>
        /// Gets the name validator the view model passes, so a test can check its verdicts before
        /// returning a name, or null to cancel.
        /// </summary>
        public Func<Func<string, string?>?, string?> OnPrompt { get; set; } = _ => null;
        public string? Folder { get; set; }
        public void ShowMessage(string title, string message, DialogTone tone) => Messages.Add(title);
        public bool Confirm(ConfirmRequest request) { Confirms.Add(request); return Answer; }
        public string? Prompt(string title, string message, string initialText, Func<string, string?>? validate, bool selectStem, string confirmText) => OnPrompt(validate);
        public string? PickFolder(string? start) => Folder;
        public string? PickSaveFile(string fileName, string filter) => null;
    }

    private sealed class Shell : IShellActions
    {
        public List<string> Calls { get; } = new();
        public void Open(string path) => Calls.Add("open " + path);
        public void OpenLocation(string path, bool isDirectory) => Calls.Add("location " + path);
        public void CopyText(string text) => Calls.Add("copy " + text);
        public void ShowProperties(string path) => Calls.Add("properties " + path);
    }

    private readonly string _dir = Directory.CreateTempSubdirectory("cytezo-app-").FullName;
    private readonly Dialogs _dialogs = new();
    private readonly Shell _shell = new();
    private readonly MainViewModel _vm;

    // _dir { a\ { x.bin 100, y.bin 30 }, b.bin 10, c.txt 5 }
    public MainViewModelJobTests()
    {
        Directory.CreateDirectory(P("a"));
        File.WriteAllBytes(P("a", "x.bin"), new byte[100]);
        File.WriteAllBytes(P("a", "y.bin"), new byte[30]);
        File.WriteAllBytes(P("b.bin"), new byte[10]);
        File.WriteAllBytes(P("c.txt"), new byte[5]);
        _vm = new MainViewModel(new ScanCoordinator(new NativeNtfsScanEngine(), new Win32DirectoryScanEngine()),
            new WindowsFileOperationService(), _dialogs, _shell);
    }

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Joins the temp folder with the given parts, for example P("a", "x.bin").
    /// </summary>
    private string P(params string[] parts) => Path.Combine([_dir, .. parts]);
    private TreeNodeViewModel Root => _vm.RootNodes.Single();
    /// <summary>
    /// Single throws if the row is missing or duplicated, and looks only at rows already realized.
    /// </summary>
    private TreeNodeViewModel Row(string name) => Root.RealizedChildren.Single(c => c.Name == name);

    private static async Task Until(Func<bool> done)
    {
        // Checks every 25 ms for up to 200 times, about 5 s, then asserts once more so a timeout
        // fails the test.
        for (int i = 0; i < 200 && !done(); i++) await Task.Delay(25);
        Assert.True(done());
    }

    [Fact]
    public async Task Startup_scan_fills_the_tree_summary_and_drive_usage()
    {
        // InitializeAsync = RefreshDrivesAsync (drive icons: ImageSource, WPF) + this scan.
        await _vm.ScanAsync(_dir);

        Assert.Equal(145, Root.Model.SizeBytes);
        // Children are in size order: a 130, b.bin 10, c.txt 5.
        Assert.Equal(["a", "b.bin", "c.txt"], Root.RealizedChildren.Select(c => c.Name));
        Assert.Empty(Row("a").RealizedChildren);    // rows below are made on expand
        Assert.StartsWith(TreeNodeViewModel.FormatSize(145) + " • ", _vm.SummaryText);
        Assert.False(_vm.IsScanning);
        Assert.Empty(_dialogs.Messages);
        // Drive usage fills in later, on its own.
        await Until(() => _vm.DriveUsageText.Length > 0);
    }

    [Fact]
    public async Task Chosen_folder_then_selected_folder_become_the_scan_root()
    {
        _dialogs.Folder = _dir;
        _vm.ChooseFolderCommand.Execute(null);
        await Until(() => _vm.RootNodes.Count == 1 && !_vm.IsScanning && Root.Model.SizeBytes == 145);

        _vm.SelectOnly(Row("a"));
        Assert.True(_vm.ScanSelectedCommand.CanExecute(null));
        _vm.ScanSelectedCommand.Execute(null);
        // The selected folder a becomes the new root with its 130 bytes. Both scans count as full
        // rescan requests.
        await Until(() => !_vm.IsScanning && Root.Path == P("a") && Root.Model.SizeBytes == 130);
        Assert.Equal(2, _vm.FullRescanRequestCount);
    }

    [Fact]
    public async Task Refresh_rescans_the_root_and_keeps_what_was_expanded()
    {
        await _vm.ScanAsync(_dir);
        Row("a").IsExpanded = true;
        File.WriteAllBytes(P("d.bin"), new byte[1000]);

        _vm.RefreshCommand.Execute(null);
        await Until(() => !_vm.IsScanning && Root.Model.SizeBytes == 1145);

        Assert.True(Row("a").IsExpanded);
        // The expanded state of a survives the rescan, and its two files are realized again.
        Assert.Equal(2, Row("a").RealizedChildren.Count);
    }

    [Fact]
    public async Task Stop_cancels_the_scan_and_says_so()
    {
        var scan = _vm.ScanAsync(_dir);
        Assert.True(_vm.StopCommand.CanExecute(null));
        // Stop runs right after the scan starts. The root is then either absent or incomplete.
        _vm.StopCommand.Execute(null);
        await scan;

        Assert.False(_vm.IsScanning);
        Assert.StartsWith("Đã dừng quét", _vm.Status);
        Assert.NotEqual(145, _vm.RootNodes.SingleOrDefault()?.Model.SizeBytes);
    }

    [Fact]
    public async Task Refresh_branch_takes_in_a_new_file_and_updates_the_totals_above()
    {
        await _vm.ScanAsync(_dir);
        File.WriteAllBytes(P("a", "z.bin"), new byte[1000]);

        await _vm.RefreshBranchAsync(Row("a"));

        Assert.Equal(1130, Row("a").Model.SizeBytes);
        Assert.Equal(1145, Root.Model.SizeBytes);
        Assert.Equal(5, Root.Model.DescendantFileCount);
        // A branch refresh adds z.bin's 1000 bytes to a and to the root without raising the full
        // rescan count.
        Assert.Equal(1, _vm.FullRescanRequestCount);
    }

    [Fact]
    public async Task Delete_forever_asks_first_and_a_protected_item_is_refused()
    {
        await _vm.ScanAsync(_dir);
        _vm.SelectOnly(Row("b.bin"));

        _dialogs.Answer = false;
        await _vm.DeleteSelectionAsync(forever: true);
        // A declined confirmation leaves the file in place.
        Assert.True(File.Exists(P("b.bin")));

        _dialogs.Answer = true;
        await _vm.DeleteSelectionAsync(forever: true);
        Assert.False(File.Exists(P("b.bin")));
        Assert.Equal(DialogTone.Danger, _dialogs.Confirms[^1].Tone);
        Assert.NotNull(_dialogs.Confirms[^1].AcknowledgeText);
        // 145 − 10 = 135.
        Assert.Equal(135, Root.Model.SizeBytes);
        Assert.DoesNotContain(Root.RealizedChildren, c => c.Name == "b.bin");
        Assert.DoesNotContain(Root.Model.ChildNodes, c => c.Name == "b.bin");   // search must not find it

        var c = Row("c.txt");
        c.Model.RiskLevel = RiskLevel.Protected;
        _vm.SelectOnly(c);
        Assert.False(_vm.RecycleCommand.CanExecute(null));
        // A protected item is refused with a message and no confirmation, so the confirmation
        // count stays at 2.
        await _vm.DeleteSelectionAsync(forever: false);
        Assert.Equal(["Không thể xóa"], _dialogs.Messages);
        Assert.Equal(2, _dialogs.Confirms.Count);
        Assert.True(File.Exists(P("c.txt")));
    }

    [Fact]
    public async Task Multi_delete_confirms_once_and_skips_the_protected_pick()
    {
        await _vm.ScanAsync(_dir);
        Row("a").IsExpanded = true;
        var x = Row("a").RealizedChildren.Single(c => c.Name == "x.bin");
        _vm.SelectOnly(Row("b.bin"));
        _vm.ToggleSelection(x);
        _vm.ToggleSelection(Row("c.txt"));
        // The risk is set after selection, so it is read when the delete runs.
        Row("c.txt").Model.RiskLevel = RiskLevel.Critical;

        await _vm.DeleteSelectionAsync(forever: true);

        // One confirmation covers the two deletable items, and its details list the skipped one.
        var request = Assert.Single(_dialogs.Confirms);
        Assert.Equal("Xóa vĩnh viễn 2 mục?", request.Title);
        Assert.Contains(request.Details, d => d.Key == "Bỏ qua");
        Assert.False(File.Exists(P("b.bin")));
        Assert.False(File.Exists(P("a", "x.bin")));
        Assert.True(File.Exists(P("c.txt")));
        // 145 − 10 − 100 = 35.
        Assert.Equal(35, Root.Model.SizeBytes);
    }

    [Fact]
    public async Task Rename_validates_the_name_and_renames_in_place()
    {
        await _vm.ScanAsync(_dir);
        var row = Row("b.bin");
        _dialogs.OnPrompt = validate =>
        {
            Assert.NotNull(validate!("bad:name"));
            // "C.TXT" clashes with c.txt, so name checks ignore case.
            Assert.Equal("Đã có mục cùng tên trong thư mục này.", validate("C.TXT"));
            Assert.Null(validate("renamed.bin"));
            return "renamed.bin";
        };

        await _vm.RenameAsync(row);

        Assert.True(File.Exists(P("renamed.bin")));
        Assert.False(File.Exists(P("b.bin")));
        // The same row object gets the new path and stays selected.
        Assert.Equal(P("renamed.bin"), row.Path);
        Assert.Same(row, _vm.SelectedNode);
    }

    [Fact]
    public async Task New_folder_is_validated_created_and_selected()
    {
        await _vm.ScanAsync(_dir);
        _dialogs.OnPrompt = validate =>
        {
            // "A" clashes with the folder a, again ignoring case.
            Assert.Equal("Đã có mục cùng tên trong thư mục này.", validate!("A"));
            return "made";
        };

        await _vm.CreateFolderAsync(Root);

        Assert.True(Directory.Exists(P("made")));
        Assert.Equal("made", _vm.SelectedNode?.Name);
        Assert.Contains(Root.RealizedChildren, c => c.Name == "made");
        // Two folders below the root: a and the new one.
        Assert.Equal(2, Root.Model.DescendantFolderCount);
    }

    [Fact]
    public async Task Open_location_copy_paths_and_properties_hand_the_selection_to_the_shell()
    {
        await _vm.ScanAsync(_dir);
        _vm.SelectOnly(Row("b.bin"));
        _vm.OpenCommand.Execute(null);
        _vm.OpenLocationCommand.Execute(null);
        _vm.PropertiesCommand.Execute(null);
        _vm.ToggleSelection(Row("c.txt"));
        _vm.CopyPathCommand.Execute(null);

        // With two selected, the copied text joins both paths with a newline, in selection order.
        Assert.Equal(["open " + P("b.bin"), "location " + P("b.bin"), "properties " + P("b.bin"),
            "copy " + P("b.bin") + Environment.NewLine + P("c.txt")], _shell.Calls);
    }

    [Fact]
    public async Task Reveal_expands_the_way_to_a_found_file_and_selects_it()
    {
        // Search and largest files fill their list through FillResults, whose shell icons are WPF
        // types; the walk's result is a FileSystemNode, and revealing it is this.
        await _vm.ScanAsync(_dir);
        // Finds y.bin by the substring "y.b".
        var found = TreeSearch.Find(Root.Model, "y.b", 10).Items.Single();

        Assert.True(_vm.RevealNode(found));

        Assert.True(Row("a").IsExpanded);
        Assert.Equal("y.bin", _vm.SelectedNode?.Name);
        // A node that is not in the tree cannot be revealed.
        Assert.False(_vm.RevealNode(new FileSystemNode(99, 0, "elsewhere", false, 1, 1, default)));
    }
}
