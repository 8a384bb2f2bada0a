using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Cytezo.App;

/// <summary>
/// Entry point + lifecycle of the process.
///
/// A NAMED MUTEX (<see cref="SingleInstanceMutexName"/>) tells a second launch to hand its
/// folder off and exit before any window comes up.
/// </summary>
public partial class App : Application
{
    const string SingleInstanceMutexName = @"Local\Cytezo.SingleInstance.v2";
    const string RunningMutexName = @"Global\Cytezo.Running.v2";
    const string ActivateEventName = @"Local\Cytezo.Activate.v2";

    Mutex? _singleInstanceMutex;
    Mutex? _runningMutex;
    bool _ownsMutex;

    // The named event that a second launch uses to wake THIS instance.
    EventWaitHandle? _activateEvent;
    RegisteredWaitHandle? _activateWait;

    // Activations that arrive before the main window exists are queued here, not dropped.
    int _pendingActivations;

    public static string? StartupPath { get; private set; }

    /// <summary>A requested startup path that didn't exist. Surfaced once, non-blockingly.</summary>
    public static string? UnreachableStartupPath { get; private set; }

    public static Services.ThemeService ThemeService { get; } = new();

    /// <summary>
    /// The one file through which a second launch hands its folder to the running instance.
    ///
    /// An EVENT alone cannot carry a payload, so the folder path is written here FIRST,
    /// then the event wakes this instance to read and clear it.
    /// </summary>
    static string HandoffFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Cytezo", "activate.txt");

    protected override void OnStartup(StartupEventArgs e)
    {
        try { Environment.CurrentDirectory = AppContext.BaseDirectory; } catch { /* cwd may be gone */ }

        // Prefer a path that actually exists. "cytezo notepad.exe" must not be swallowed as a
        // scan root just because it's first — surface the real error instead.
        var cleaned = e.Args.Select(NormalizeArgument).Where(a => a.Length > 0).ToList();
        var existing = cleaned.FirstOrDefault(Directory.Exists);
        StartupPath = existing;
        if (existing is null && cleaned.Count > 0)
            UnreachableStartupPath = cleaned[0];

        _singleInstanceMutex = new Mutex(initiallyOwned: true, SingleInstanceMutexName, out _ownsMutex);

        if (!_ownsMutex)
        {
            // Another instance is already running: hand it our folder, wake it, leave quietly.
            // No window of our own — there is not even the blink of one to clear.
            HandOffToRunningInstance(StartupPath);
            Shutdown(0);
            return;
        }

        // First instance. A stale handoff file would make a brand-new process try to focus a
        // folder from minutes ago, so discard anything already there.
        try { File.Delete(HandoffFile); } catch { /* absent or locked — nothing to clean */ }

        // Listen for later launches. EventResetMode.AutoReset wakes exactly one waiter per Set(),
        // which matches "one launch -> one focus".
        _activateEvent = new EventWaitHandle(initialState: false, EventResetMode.AutoReset, ActivateEventName);
        _activateWait = ThreadPool.RegisterWaitForSingleObject(_activateEvent, (_, _) =>
        {
            if (Dispatcher.CheckAccess()) OnActivationRequested();
            else Dispatcher.BeginInvoke(OnActivationRequested);
        }, null, Timeout.Infinite, executeOnlyOnce: false);

        try { _runningMutex = new Mutex(initiallyOwned: false, RunningMutexName); } catch { }

        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += (_, a) =>
        {
            if (a.ExceptionObject is Exception ex) Services.LogService.Error("Unhandled", ex);
        };
        TaskScheduler.UnobservedTaskException += (_, a) =>
        {
            Services.LogService.Error("Unobserved task", a.Exception);
            a.SetObserved();
        };

        base.OnStartup(e);
        ThemeService.Apply(new Services.SettingsService().Load().Theme);

        var window = new MainWindow();
        MainWindow = window;
        window.Show();

        // If a second launch slipped in while we were building, act on it now rather than losing it.
        if (Interlocked.Exchange(ref _pendingActivations, 0) > 0) OnActivationRequested();
    }

    void OnActivationRequested()
    {
        if (MainWindow is not MainWindow window)
        {
            Interlocked.Increment(ref _pendingActivations);
            return;
        }

        string? folder = null;
        try
        {
            if (File.Exists(HandoffFile))
            {
                folder = File.ReadAllText(HandoffFile).Trim();
                File.Delete(HandoffFile);
            }
        }
        catch { /* nothing to read — just raise the window */ }

        window.ActivateFromAnotherInstance(folder is not null && Directory.Exists(folder) ? folder : null);
    }

    /// <summary>
    /// Writes the folder for a second launch to pick up, then wakes the running instance.
    ///
    /// We do NOT wait for the window to come to the foreground: Windows' foreground-lock rules
    /// are what beep, focus the wrong window, or flash the taskbar when one process steals focus
    /// for itself. The running instance raises its own window.
    /// This process simply has nothing to show and exits.
    /// </summary>
    static void HandOffToRunningInstance(string? folder)
    {
        try
        {
            if (folder is not null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(HandoffFile)!);
                File.WriteAllText(HandoffFile, folder);
            }

            // The first instance may be mid-startup and not yet listening, so retry briefly.
            for (int i = 0; i < 25; i++)
            {
                if (EventWaitHandle.TryOpenExisting(ActivateEventName, out var evt))
                {
                    evt.Set();
                    evt.Dispose();
                    return;
                }
                Thread.Sleep(200);
            }
        }
        catch
        {
            // Nothing can display a message from here anyway — exit silently, as intended.
        }
    }

    internal static string NormalizeArgument(string raw)
    {
        var a = raw.Trim().Trim('"').Trim();
        if (a.Length == 2 && a[1] == ':' && char.IsLetter(a[0]))
            return $"{char.ToUpperInvariant(a[0])}:\\";   // "F" must mean F:\, not the current folder
        try { return a.Length == 0 ? a : Path.GetFullPath(a); }
        catch { return string.Empty; }
    }

    void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Services.LogService.Error("UI", e.Exception);
        e.Handled = true;
        try
        {
            new Services.WpfDialogService().ShowMessage(
                "Cytezo gặp lỗi",
                $"{e.Exception.Message}\n\nChi tiết đã được ghi vào:\n{Services.LogService.LogFile}",
                Services.DialogTone.Danger);
        }
        catch { }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _activateWait?.Unregister(null);
        _activateEvent?.Dispose();
        _runningMutex?.Dispose();
        if (_ownsMutex)
        {
            // A leaked mutex permanently blocks every future launch. Only the owner may release it.
            try { _singleInstanceMutex?.ReleaseMutex(); }
            catch (ApplicationException) { /* ownership already gone */ }
        }
        _singleInstanceMutex?.Dispose();
        base.OnExit(e);
    }
}
