// Stand-in for the Photino window of CyteZo (src/Cytezo/App/Program.cs: PhotinoBlazorAppBuilder + window).
// Photino's native library needs glibc 2.38, so on older Linux the screens run here instead: the
// app's own root component (AppShell) as a Blazor interactive server component, the app's own
// wwwroot as static files, and the app's own service registration (AddCyteZoServices).
// The folder dialog of the window is stood in for by zenity where a desktop has it.
using System.Diagnostics;
using CyteZo.App;
using CyteZo.App.Services;
using CyteZo.BrowserHost;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls("http://127.0.0.1:5080");
builder.WebHost.UseStaticWebAssets();   // the Blazor script from the build's manifest, in any environment
builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddCyteZoServices();

var app = builder.Build();
AppLaunch.Apply(args);   // the same command line as the app: a folder, --scan-path, --min
DialogService.Picker = ZenityFolder;

string appWwwroot = Path.GetFullPath(Path.Combine(builder.Environment.ContentRootPath, "..", "..", "src", "Cytezo", "App", "wwwroot"));
app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(appWwwroot) });
app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<HostPage>().AddInteractiveServerRenderMode();
app.Run();

// The native folder dialog: zenity's directory chooser, opened at the start folder.
static string? ZenityFolder(string? start)
{
    var psi = new ProcessStartInfo("zenity") { RedirectStandardOutput = true, UseShellExecute = false };
    psi.ArgumentList.Add("--file-selection");
    psi.ArgumentList.Add("--directory");
    psi.ArgumentList.Add("--title=CyteZo");
    if (!string.IsNullOrEmpty(start)) psi.ArgumentList.Add("--filename=" + Path.TrimEndingDirectorySeparator(start) + "/");
    using var p = Process.Start(psi);
    if (p == null) return null;
    string picked = p.StandardOutput.ReadToEnd().Trim();
    p.WaitForExit();
    return p.ExitCode == 0 && picked.Length > 0 ? picked : null;
}
