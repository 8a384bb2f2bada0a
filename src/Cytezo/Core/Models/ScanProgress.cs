/*
 * One progress report of a running scan. Fraction is 0..1, or null when the total is unknown.
 */
namespace Cytezo.Core.Models;

public sealed record ScanProgress(
    string Engine,
    long RecordsRead,
    TimeSpan Elapsed,
    string Path,
    string? Message,
    double? Fraction = null);
