using System.Drawing;
using CyteZo.App.Localization;
using CyteZo.App.Services;
using CyteZo.App.Startup;
using CyteZo.Core.Models.Api;
using CyteZo.Core.Services;
using Microsoft.Extensions.DependencyInjection;
using Photino.Blazor;
using Velopack;

namespace CyteZo.App;

/// <summary>
/// Start of CyteZo: Velopack's install/update hook, the command line (or the service mode), the
/// Windows start-up checks, the services, the locale and window placement from the configuration,
/// the periodic sync and the Photino window that shows the root component. A failing start ends in
/// CrashReporter (log + native message), not in a bare stack trace.
/// </summary>
public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        VelopackApp.Build().Run();   // handles the installer's hook calls and exits for them

        // The Windows service is this executable with --service --config-dir DIR: the periodic
        // metric sync for that configuration, with no window.
        if (BackgroundServiceController.ServiceConfigDirectory(args) is { } serviceDir)
        {
            BackgroundServiceController.RunService(serviceDir);
            return;
        }

        try
        {
            AppLaunch.Apply(args);

            var builder = PhotinoBlazorAppBuilder.CreateDefault(args);
            builder.Services.AddCyteZoServices();
            builder.RootComponents.Add<AppShell>("app");

            var app = builder.Build();
            var config = app.Services.GetRequiredService<ConfigurationManager>();
            var loc = app.Services.GetRequiredService<Localizer>();   // in the configured language

            if (OperatingSystem.IsWindows())
            {
                LegacyShortcutCleanup.Run();
                if (!WebView2Runtime.EnsureInstalled(loc.Culture))
                {
                    return;
                }
            }

            // Size and position as the window was last closed.
            ApiConfig cfg = config.Config;
            app.MainWindow
                .SetTitle("CyteZo")
                .SetUseOsDefaultSize(false)
                .SetSize(cfg.WindowWidth ?? 1280, cfg.WindowHeight ?? 820)
                .SetMinSize(900, 560);
            if (cfg.WindowLeft is int left && cfg.WindowTop is int top)
                app.MainWindow.SetLocation(new Point(left, top));
            else
                app.MainWindow.Center();
            app.MainWindow.RegisterWindowClosingHandler((_, _) =>
            {
                var w = app.MainWindow;
                config.UpdateConfig(c => { c.WindowWidth = w.Width; c.WindowHeight = w.Height; c.WindowLeft = w.Left; c.WindowTop = w.Top; });
                return false;   // closing goes on
            });
            DialogService.Picker = start =>
                app.MainWindow.ShowOpenFolder("CyteZo", start, false) is { Length: > 0 } picked ? picked[0] : null;

            // The continuous metric schedule while the window is open.
            _ = app.Services.GetRequiredService<MetricSyncService>().RunAsync(CancellationToken.None);

            // One update check at start on an installed copy; the settings screen shows its result.
            var updates = app.Services.GetRequiredService<UpdateService>();
            if (updates.IsSupported)
                _ = updates.CheckAsync();

            AppDomain.CurrentDomain.UnhandledException += (_, e) => CrashReporter.Report("unhandled", (e.ExceptionObject as Exception)!);
            app.Run();
        }
        catch (Exception ex)
        {
            // Photino wraps a native library that fails to load in an ApplicationException; the
            // load error itself is what CrashReporter turns into the platform's requirements hint.
            CrashReporter.Report("startup", ex is ApplicationException { InnerException: DllNotFoundException dll } ? dll : ex);
            Environment.ExitCode = 1;
        }
    }
}
