namespace Cytezo.App.ViewModels;

public sealed partial class MainViewModel
{
    private const int WalkAttempts = 3;

    /// <summary>
    /// Runs a walk over the live tree on a worker thread. A delete, rename or branch refresh on the
    /// UI thread may change a child list while the walk reads it; the list's enumerator then throws
    /// <see cref="InvalidOperationException"/>, and the walk simply starts again. The last attempt's
    /// failure goes to the caller.
    /// </summary>
    private static T Retry<T>(Func<T> walk)
    {
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                return walk();
            }
            catch (InvalidOperationException) when (attempt < WalkAttempts)
            {
            }
        }
    }
}
