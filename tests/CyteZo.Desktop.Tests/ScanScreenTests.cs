/*
 * Drives the whole AppShell through bUnit over a temporary folder. It holds files of 3 MiB, 2 MiB,
 * 4 MiB, 100 bytes and 10 bytes, spread over two folders (videos, docs). A fresh config path and a
 * single volume pointing at that folder replace the app's own registrations. Tests type a path,
 * set a minimum and start a scan, then wait for the done state before reading tree rows, status
 * counts, the filter, the charts and the context menu. Long or live scans use "/" so there is
 * something running to cancel or to filter.
 */
using System.Globalization;
using CyteZo.App;
using CyteZo.App.Services;
using CyteZo.Core.Platform;
using CyteZo.Core.Services;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

namespace CyteZo.Desktop.Tests;

// The scan screen as the window shows it: AppShell with the app's own service registration.
// AppLaunch is static: every class that renders AppShell runs in one collection.
[Collection("AppShell")]
public sealed class ScanScreenTests : BunitContext
{
    private readonly string _dir = Directory.CreateTempSubdirectory("cytezo-ui-").FullName;

    private sealed class OneVolume(string id) : IVolumeProvider
    {
        /// <summary>
        /// 100 &lt;&lt; 20 and 40 &lt;&lt; 20 are 100 MiB total and 40 MiB free.
        /// </summary>
        public IReadOnlyList<VolumeInfo> GetVolumes() => [new VolumeInfo { Identifier = id, FileSystem = "ext4", TotalBytes = 100 << 20, FreeBytes = 40 << 20 }];
        public string Normalize(string identifier) => identifier;
        public StringComparer IdentifierComparer => StringComparer.Ordinal;
    }

    public ScanScreenTests()
    {
        Write("videos/movie.mkv", 3 << 20);
        Write("videos/clip.mp4", 2 << 20);
        Write("videos/tiny.txt", 100);
        Write("backup.tar", 4 << 20);
        Write("docs/note.txt", 10);
        // The invariant culture makes sizes format as "5.0 MB", whatever the machine's locale.
        CultureInfo.CurrentCulture = CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        Services.AddCyteZoServices();
        // Registered after AddCyteZoServices, so this instance is the one resolved. The folder is
        // never created, so defaults apply.
        Services.AddSingleton(new ConfigurationManager(Path.Combine(_dir, "no-config")));   // defaults, never the user's
        Services.AddSingleton<IVolumeProvider>(new OneVolume(_dir));
        JSInterop.Mode = JSRuntimeMode.Loose;
        // Loose mode answers JS calls that are not set up with defaults. The measure call returns
        // 600 × 400 so the chart panes get a size.
        JSInterop.Setup<double[]>("cytezo.measure", _ => true).SetResult([600.0, 400.0]);
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        Directory.Delete(_dir, true);
    }

    private void Write(string rel, int bytes)
    {
        string p = Path.Combine(_dir, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        File.WriteAllBytes(p, new byte[bytes]);
    }

    /// <summary>
    /// Collapses runs of whitespace in the markup text to single spaces.
    /// </summary>
    private static string Text(AngleSharp.Dom.IElement e) => string.Join(' ', e.TextContent.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    private IRenderedComponent<AppShell> Scanned(int minMb = 1)
    {
        var cut = Render<AppShell>();
        cut.Find(".tb-path input").Input(_dir);
        cut.Find(".tb-min input").Change(minMb.ToString());
        cut.Find(".tb-go").Click();
        return Done(cut);
    }

    // "Fertig" can show a poll (250 ms) before the view swaps the live snapshot for the final tree.
    private static IRenderedComponent<AppShell> Done(IRenderedComponent<AppShell> cut)
    {
        // WaitForAssertion retries until the done state can be found, for up to 10 s.
        cut.WaitForAssertion(() => cut.Find(".status-state.done"), TimeSpan.FromSeconds(10));
        Thread.Sleep(300);
        return cut;
    }

    /// <summary>
    /// Lists only rendered rows, so children of collapsed folders are missing.
    /// </summary>
    private string[] Rows(IRenderedComponent<AppShell> cut) => cut.FindAll(".tree-row .tn-label").Select(Text).ToArray();

    [Fact]
    public void Start_arguments_as_the_admin_restart_writes_them_scan_at_once()
    {
        AppLaunch.Apply(["--elevated-restart", "--scan-path", _dir, "--min", "3"]);
        var cut = Render<AppShell>();
        // With a 3 MB minimum, docs (10 bytes) is left out and the rest is ordered by size.
        cut.WaitForAssertion(() => Assert.Equal(["videos", "backup.tar"], Rows(cut)), TimeSpan.FromSeconds(10));
        Assert.Equal("5.0 MB", Text(cut.FindAll(".tree-row .tn-size")[0]));   // clip.mp4 is under 3 MB but counts
        Assert.Equal(_dir, cut.Find(".tb-path input").GetAttribute("value"));
        // The start path is cleared once used, so a later AppShell does not scan again.
        Assert.Null(AppLaunch.InitialScanPath);
    }

    [Fact]
    public void Picking_a_volume_puts_it_in_the_path()
    {
        var cut = Render<AppShell>();
        cut.Find(".tb-path input").Input("/elsewhere");
        cut.Find(".select-btn").Click();
        cut.Find(".select-opt").Click();
        // Choosing the one volume replaces the typed path and closes the menu.
        Assert.Equal(_dir, cut.Find(".tb-path input").GetAttribute("value"));
        Assert.Empty(cut.FindAll(".select-menu"));
    }

    [Fact]
    public void Scan_with_minimum_shows_counts_and_leaves_small_items_out()
    {
        var cut = Scanned();
        Assert.Equal(["videos", "backup.tar"], Rows(cut));
        string counts = Text(cut.Find(".status-counts"));
        Assert.Contains("5 Dateien", counts);
        Assert.Contains("2 Ordner", counts);
        // The counts cover every file, including those under the 1 MB minimum: 3 + 2 + 4 MiB plus
        // 110 bytes shows as 9.0 MB.
        Assert.Contains("9.0 MB", counts);
    }

    [Fact]
    public void Esc_cancels_a_running_scan()
    {
        var cut = Render<AppShell>();
        cut.Find(".tb-path input").Input("/");
        cut.Find(".tb-go").Click();
        Assert.Contains("Abbrechen", cut.Find(".tb-go").TextContent);
        cut.InvokeAsync(() => cut.FindComponent<ScanView>().Instance.OnGlobalKey("Escape", false));
        var scan = Services.GetRequiredService<ScanService>();
        // A cancelled scan returns to the ready text with no root and no error, so cancelling is
        // not reported as a failure.
        cut.WaitForAssertion(() => Assert.Contains("Bereit zum Scannen", cut.Markup), TimeSpan.FromSeconds(20));
        Assert.False(scan.IsScanning);
        Assert.Null(scan.Root);
        Assert.Null(scan.Error);
    }

    [Fact]
    public void A_missing_folder_shows_the_error_line()
    {
        var cut = Render<AppShell>();
        cut.Find(".tb-path input").Input(Path.Combine(_dir, "nope"));
        cut.Find(".tb-go").Click();
        cut.WaitForAssertion(() => Assert.Contains("nope", cut.Find(".status-err").TextContent));
    }

    [Fact]
    public void Tree_rows_expand_and_select()
    {
        var cut = Scanned(0);
        cut.Find(".tree-row.dir .chev").Click();
        // The chevron opens videos, and its files follow in size order. Row index 2 is therefore
        // clip.mp4.
        Assert.Equal(["videos", "movie.mkv", "clip.mp4", "tiny.txt", "backup.tar", "docs"], Rows(cut));
        cut.FindAll(".tree-row")[2].Click();
        Assert.Equal("clip.mp4", Text(cut.Find(".tree-row.sel .tn-label")));
    }

    [Fact]
    public void Filter_counts_matches_and_Esc_clears_it()
    {
        var cut = Scanned(0);
        cut.Find(".search input").Input("I");
        // Uppercase "I" matches lowercase names, so the filter ignores case. backup.tar, docs and
        // note.txt contain no i.
        Assert.Equal("4 Treffer", Text(cut.Find(".match-count")));   // videos, movie.mkv, clip.mp4, tiny.txt
        Assert.Equal(["videos", "movie.mkv", "clip.mp4", "tiny.txt"], Rows(cut));
        Assert.Equal(4, cut.FindAll(".tn-label mark").Count);
        cut.Find(".tree-row").ContextMenu();
        cut.FindAll(".ctx-item").First(b => b.TextContent.Contains("Alle zuklappen")).Click();
        Assert.Equal(["videos"], Rows(cut));
        cut.Find(".tree-row").ContextMenu();
        cut.FindAll(".ctx-item").First(b => b.TextContent.Contains("Alle aufklappen")).Click();
        Assert.Equal(4, Rows(cut).Length);
        cut.Find(".search input").KeyDown(Key.Escape);
        Assert.Empty(cut.FindAll(".match-count"));
        // Clearing the filter returns the three top rows, with videos closed again.
        Assert.Equal(3, Rows(cut).Length);
    }

    // The filter of a running scan is made again at each poll; a folder closed by hand stays closed.
    [Fact]
    public void A_folder_closed_in_the_filter_of_a_running_scan_stays_closed()
    {
        var cut = Render<AppShell>();
        cut.Find(".tb-path input").Input("/");
        cut.Find(".tb-min input").Change("0");
        cut.Find(".tb-go").Click();
        cut.Find(".search input").Input("e");
        string path = "";
        // Waits until the filter has opened some folder and keeps its title to find the same row
        // later.
        cut.WaitForAssertion(() => path = cut.FindAll(".tree-row").First(r => r.QuerySelector(".chev.open") != null).GetAttribute("title")!, TimeSpan.FromSeconds(20));
        // The click goes through InvokeAsync because the running scan re-renders from its polls.
        cut.InvokeAsync(() => cut.Find($".tree-row[title='{path}'] .chev").Click());
        // 600 ms covers more than two 250 ms polls, each of which rebuilds the filter.
        Thread.Sleep(600);
        Assert.DoesNotContain("open", cut.Find($".tree-row[title='{path}'] .chev").ClassName);
        // Stops the scan of "/" so it does not outlive the test.
        Services.GetRequiredService<ScanService>().Cancel();
    }

    [Fact]
    public void Treemap_and_sunburst_drill_down_crumbs_and_hide()
    {
        var cut = Scanned();
        // With the 1 MB minimum there are two cells: videos, which can be drilled into, and
        // backup.tar.
        cut.WaitForAssertion(() => Assert.Equal(2, cut.FindAll(".tm-cell").Count));
        cut.Find(".tm-cell.drill").Click();
        Assert.Equal("Wurzel›videos", Text(cut.Find(".crumbs")));
        // tiny.txt is under the minimum, so videos shows two cells.
        cut.WaitForAssertion(() => Assert.Equal(["movie.mkv · 3.0 MB", "clip.mp4 · 2.0 MB"], cut.FindAll(".tm-cell").Select(c => c.GetAttribute("title"))));
        cut.Find(".viz-modes button[title=Sunburst]").Click();
        cut.WaitForAssertion(() => Assert.Equal(2, cut.FindAll(".sb-slice").Count));
        // The first crumb goes back to the root.
        cut.Find(".crumb").Click();
        cut.WaitForAssertion(() => Assert.Equal(4, cut.FindAll(".sb-slice").Count));   // videos, backup.tar, movie, clip
        cut.Find(".viz-hide").Click();
        Assert.Empty(cut.FindAll(".viz-pane"));
        cut.Find(".viz-show").Click();
        Assert.Single(cut.FindAll(".viz-pane"));
    }

    [Fact]
    public void Context_menu_copies_expands_collapses_and_sets_the_treemap_root()
    {
        var cut = Scanned(0);
        void Menu(string row, string item)
        {
            // Right-clicks the first row whose text contains the given name, then picks the menu
            // item by its text.
            cut.FindAll(".tree-row").First(r => r.TextContent.Contains(row)).ContextMenu(new MouseEventArgs { ClientX = 50, ClientY = 60 });
            cut.FindAll(".ctx-item").First(b => b.TextContent.Contains(item)).Click();
        }
        Menu("videos", "Pfad kopieren");
        Assert.Equal(Path.Combine(_dir, "videos"), JSInterop.VerifyInvoke("cytezo.copyText").Arguments[0]);
        Menu("videos", "Grösse kopieren");
        // VerifyInvoke with 2 requires exactly two copy calls so far; the second one holds the
        // size.
        Assert.Equal("5.0 MB", JSInterop.VerifyInvoke("cytezo.copyText", 2)[1].Arguments[0]);
        Menu("videos", "Alle aufklappen");
        // Expanding from the videos row opens only that branch: videos, its three files,
        // backup.tar and docs, with docs still closed.
        Assert.Equal(6, Rows(cut).Length);
        Menu("videos", "Alle zuklappen");
        Assert.Equal(3, Rows(cut).Length);
        Menu("videos", "Als Treemap-Wurzel");
        Assert.Equal("Wurzel›videos", Text(cut.Find(".crumbs")));
        Assert.Empty(cut.FindAll(".ctx-menu"));
    }

    [Fact]
    public async Task Keys_F5_rescans_CtrlF_focuses_the_filter_Esc_closes_the_menu()
    {
        var cut = Render<AppShell>();
        var view = cut.FindComponent<ScanView>();
        cut.Find(".tb-path input").Input(_dir);
        cut.Find(".tb-min input").Change("0");
        // F5 starts the scan from the typed path and minimum. The task is not awaited, and Done
        // waits for the result instead.
        _ = cut.InvokeAsync(() => view.Instance.OnGlobalKey("F5", false));
        Done(cut);
        await cut.InvokeAsync(() => view.Instance.OnGlobalKey("f", true));
        Assert.Equal(".tree-toolbar .search input", JSInterop.VerifyInvoke("cytezo.focus").Arguments[0]);
        cut.Find(".tree-row").ContextMenu();
        await cut.InvokeAsync(() => view.Instance.OnGlobalKey("Escape", false));
        Assert.Empty(cut.FindAll(".ctx-menu"));
    }
}
