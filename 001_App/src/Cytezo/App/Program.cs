using CyteZo.App.Services;
using CyteZo.App.Startup;
using Photino.Blazor;
using Velopack;

namespace CyteZo.App;

/// <summary>
/// Start of CyteZo: Velopack's install/update hook, the command line, the Windows start-up checks,
/// the services and the Photino window that shows the root component. A failing start ends in
/// CrashReporter (log + native message), not in a bare stack trace.
/// </summary>
public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        VelopackApp.Build().Run();   // handles the installer's hook calls and exits for them

        try
        {
            AppLaunch.Apply(args);

            if (OperatingSystem.IsWindows())
            {
                LegacyShortcutCleanup.Run();
                // Localizer's default culture until the configuration names one.
                if (!WebView2Runtime.EnsureInstalled("de"))
                {
                    return;
                }
            }

            var builder = PhotinoBlazorAppBuilder.CreateDefault(args);
            builder.Services.AddCyteZoServices();
            builder.RootComponents.Add<AppShell>("app");

            var app = builder.Build();
            app.MainWindow
                .SetTitle("CyteZo")
                .SetUseOsDefaultSize(false)
                .SetSize(1280, 820)
                .SetMinSize(900, 560)
                .Center();
            DialogService.Picker = start =>
                app.MainWindow.ShowOpenFolder("CyteZo", start, false) is { Length: > 0 } picked ? picked[0] : null;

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
