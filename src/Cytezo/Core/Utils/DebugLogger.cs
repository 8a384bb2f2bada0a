using System;
using System.IO;

namespace CyteZo.Core.Utils;

/// <summary>
/// Appends errors to a daily log file under <see cref="AppPaths.LogDirectory"/>. Never throws.
/// </summary>
public static class DebugLogger
{
    private static readonly object Gate = new();

    public static void LogError(string message, Exception ex)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.LogDirectory);
            string file = Path.Combine(AppPaths.LogDirectory, $"debug-{DateTime.Now:yyyyMMdd}.log");
            lock (Gate)
            {
                File.AppendAllText(file, $"{DateTime.Now:O} ERROR {message}{Environment.NewLine}{ex}{Environment.NewLine}");
            }
        }
        catch
        {
            // Logging must never break the caller.
        }
    }
}
