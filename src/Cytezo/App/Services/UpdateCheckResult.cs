/*
 * Carries the result of an update check as a value fixed at creation, built only through four
 * factory methods that each set a status plus at most one detail string.
 */
namespace CyteZo.App.Services;

/// <summary>
/// Outcome of a non-blocking update check. <see cref="NotInstalled"/> marks a portable/dev build
/// where auto-update does not apply; <see cref="Available"/> carries the newer version.
/// </summary>
public sealed class UpdateCheckResult
{
    public enum Kind { NotInstalled, UpToDate, Available, Failed }

    /// <summary>
    /// Version is set only by Available and Error only by Failed; the other kinds leave both null.
    /// </summary>
    public Kind Status { get; private init; }
    public string? Version { get; private init; }
    public string? Error { get; private init; }

    public static UpdateCheckResult NotInstalled() => new() { Status = Kind.NotInstalled };
    public static UpdateCheckResult UpToDate() => new() { Status = Kind.UpToDate };
    public static UpdateCheckResult Available(string version) => new() { Status = Kind.Available, Version = version };
    public static UpdateCheckResult Failed(string error) => new() { Status = Kind.Failed, Error = error };
}
