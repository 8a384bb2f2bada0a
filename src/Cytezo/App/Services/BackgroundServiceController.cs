/*
 * Installs, removes and queries the Windows background service. The service is this app's own
 * executable started with "--service --config-dir <dir>": it runs the periodic metric sync for that
 * configuration directory with no window. Install and uninstall run net/sc.exe in one elevated command
 * (one UAC prompt). Elsewhere the service does not exist: IsSupported is false and the card is hidden.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.ServiceProcess;
using CyteZo.Core.Platform;
using CyteZo.Core.Services;
using Microsoft.Win32;

namespace CyteZo.App.Services;

public sealed class BackgroundServiceController
{
    public const string ServiceName = "CyteZoSync";
    public const string ServiceFlag = "--service";
    public const string ConfigDirFlag = "--config-dir";

    public enum ServiceStatus { NotInstalled, Stopped, Running }

    public bool IsSupported => OperatingSystem.IsWindows();

    public ServiceStatus GetStatus()
    {
        if (!OperatingSystem.IsWindows()) return ServiceStatus.NotInstalled;
        try
        {
            using var sc = new ServiceController(ServiceName);
            return sc.Status == ServiceControllerStatus.Running ? ServiceStatus.Running : ServiceStatus.Stopped;
        }
        catch (InvalidOperationException)
        {
            return ServiceStatus.NotInstalled; // no such service
        }
    }

    /// <summary>Where the installed service reads its configuration, from its registered command line.</summary>
    public ServiceConfigLocation GetConfigLocation()
    {
        if (!OperatingSystem.IsWindows()) return ServiceConfigLocation.NotInstalled;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + ServiceName);
            if (key is null) return ServiceConfigLocation.NotInstalled;
            return ConfigDirOf(key.GetValue("ImagePath") as string) is { } dir ? ServiceConfigLocation.At(dir) : ServiceConfigLocation.Unknown;
        }
        catch
        {
            return ServiceConfigLocation.Unknown;
        }
    }

    /// <summary>True when the installed service still reads <paramref name="legacyDir"/>.</summary>
    public bool NeedsRepointing(string legacyDir)
    {
        var loc = GetConfigLocation();
        return loc.State == ServiceConfigLocation.Kind.Known
            && string.Equals(loc.Directory!.TrimEnd('\\', '/'), legacyDir.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Registers (or re-registers) the service for <paramref name="configDir"/> and starts it.</summary>
    public Task<(bool Ok, string? Error)> InstallAsync(string configDir)
    {
        string? exe = Environment.ProcessPath;
        if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(exe))
            return Task.FromResult<(bool, string?)>((false, "Nur unter Windows"));

        string binPath = $"\\\"{exe}\\\" {ServiceFlag} {ConfigDirFlag} \\\"{configDir.TrimEnd('\\')}\\\"";
        // An installed service is stopped (net stop waits for it) and pointed at the new command
        // line, else created; then started.
        return RunElevatedAsync(
            $"/c net stop {ServiceName} & (sc.exe config {ServiceName} binPath= \"{binPath}\" || " +
            $"sc.exe create {ServiceName} binPath= \"{binPath}\" start= auto DisplayName= CyteZo) && sc.exe start {ServiceName}");
    }

    public Task<(bool Ok, string? Error)> UninstallAsync()
    {
        if (!OperatingSystem.IsWindows())
            return Task.FromResult<(bool, string?)>((false, "Nur unter Windows"));
        return RunElevatedAsync($"/c net stop {ServiceName} & sc.exe delete {ServiceName}");
    }

    /// <summary>The value after --config-dir in a service command line, quoted or not.</summary>
    public static string? ConfigDirOf(string? commandLine)
    {
        if (string.IsNullOrWhiteSpace(commandLine)) return null;
        int i = commandLine.IndexOf(ConfigDirFlag, StringComparison.OrdinalIgnoreCase);
        if (i < 0) return null;
        string rest = commandLine[(i + ConfigDirFlag.Length)..].Trim();
        if (rest.StartsWith('"'))
        {
            int end = rest.IndexOf('"', 1);
            return end > 1 ? rest[1..end] : null;
        }
        int space = rest.IndexOf(' ');
        return space < 0 ? rest : rest[..space];
    }

    /// <summary>The configuration directory when the command line starts the service mode, else null.</summary>
    public static string? ServiceConfigDirectory(string[] args) =>
        args.Contains(ServiceFlag) && Array.IndexOf(args, ConfigDirFlag) is int i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

    /// <summary>Runs the service: the periodic metric sync for <paramref name="configDir"/> until the service is stopped.</summary>
    public static void RunService(string configDir)
    {
        if (OperatingSystem.IsWindows())
        {
            ServiceBase.Run(new SyncService(configDir));
        }
    }

    [SupportedOSPlatform("windows")]
    private sealed class SyncService : ServiceBase
    {
        private readonly string _configDir;
        private CancellationTokenSource? _stop;

        public SyncService(string configDir)
        {
            _configDir = configDir;
            ServiceName = BackgroundServiceController.ServiceName;
        }

        protected override void OnStart(string[] args)
        {
            _stop = new CancellationTokenSource();
            var config = new ConfigurationManager(_configDir);
            _ = new MetricSyncService(config, new CyteZoApiClient(config), new DefaultVolumeProvider()).RunAsync(_stop.Token);
        }

        protected override void OnStop() => _stop?.Cancel();
    }

    [SupportedOSPlatform("windows")]
    private static async Task<(bool Ok, string? Error)> RunElevatedAsync(string cmdArgs)
    {
        try
        {
            var psi = new ProcessStartInfo("cmd.exe", cmdArgs)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            using var p = Process.Start(psi);
            if (p == null) return (false, "cmd.exe");
            await p.WaitForExitAsync();
            return p.ExitCode == 0 ? (true, null) : (false, "sc.exe Rückgabewert " + p.ExitCode);
        }
        catch (Win32Exception ex)
        {
            return (false, ex.Message); // UAC declined
        }
    }
}
