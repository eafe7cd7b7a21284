/*
 * Disposes an object on a thread-pool task and waits at most the given time, so shutdown cannot
 * hang on a slow Dispose. Returns true for null, for completion or when Dispose throws (which is
 * logged), and false only on timeout, leaving the dispose task running.
 */
using System.Diagnostics;

namespace UiPath.Connected.Updater.Core.Service;

public static class BoundedShutdown
{
    public static readonly TimeSpan DefaultLimit = TimeSpan.FromSeconds(15);

    public static bool TryDispose(IDisposable? disposable, TimeSpan limit)
    {
        if (disposable is null)
        {
            return true;
        }

        var disposeTask = Task.Run(disposable.Dispose);
        try
        {
            if (disposeTask.Wait(limit))
            {
                return true;
            }
        }
        catch (AggregateException ae)
        {
            Trace.TraceWarning($"Shutdown dispose failed: {ae.InnerException ?? ae}");
            return true;
        }

        Trace.TraceWarning($"Shutdown dispose exceeded {limit.TotalSeconds}s; exiting without waiting for it");
        return false;
    }
}
