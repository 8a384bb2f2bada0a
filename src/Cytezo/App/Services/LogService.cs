using System.IO;

namespace Cytezo.App.Services;

/// <summary>
/// Appends errors to one log file under %LOCALAPPDATA%\Cytezo. Logging never throws: a log that
/// can't be written must not turn a handled error into a crash.
/// </summary>
public static class LogService
{
    private static readonly object Gate = new();

    public static string LogFile { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Cytezo", "logs", "cytezo.log");

    public static void Error(string context, Exception? ex)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFile)!);
                File.AppendAllText(LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{context}] {ex}{Environment.NewLine}");
            }
        }
        catch
        {
            // Nowhere left to report to.
        }
    }
}
