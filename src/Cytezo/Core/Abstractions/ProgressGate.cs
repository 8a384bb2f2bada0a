/*
 * Lets progress reports through at most once per interval, whichever of the scan's threads asks,
 * so a fast walk does not flood the UI with reports.
 */
namespace Cytezo.Core.Abstractions;

public sealed class ProgressGate(TimeSpan interval)
{
    private long _next;

    /// <summary>True for the first caller once the interval has passed; the gate then closes again.</summary>
    public bool Due()
    {
        long now = Environment.TickCount64;
        long next = Volatile.Read(ref _next);
        return now >= next && Interlocked.CompareExchange(ref _next, now + (long)interval.TotalMilliseconds, next) == next;
    }
}
