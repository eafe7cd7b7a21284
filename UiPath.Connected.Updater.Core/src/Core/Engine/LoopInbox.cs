/*
 * Serialises engine handlers behind one monitor: Send runs a handler on the caller's thread and
 * returns its result, and Post runs one or, when called from inside a handler, queues it; after
 * each outermost handler the queue is drained in order.
 */
using Microsoft.Extensions.Logging;

namespace UiPath.Connected.Updater.Core.Engine;

internal sealed class LoopInbox
{
    private readonly ILogger _logger;
    private readonly object _sync = new();
    private readonly Queue<Action> _posted = new();

    public LoopInbox(ILogger logger) => _logger = logger;

    public T Send<T>(Func<T> handler)
    {
        // Monitor.IsEntered is true only on the thread already holding the lock, so a nested Send
        // fails at once instead of running one handler inside another.
        if (Monitor.IsEntered(_sync))
        {
            throw new InvalidOperationException(
                "A synchronous engine call was made from inside an engine loop handler.");
        }

        lock (_sync)
        {
            // Handlers run with no SynchronizationContext, so continuations they schedule do not
            // capture the caller's context; it is restored afterwards.
            var captured = DropSynchronizationContext();
            try
            {
                return handler();
            }
            finally
            {
                // Queued handlers are drained even when this handler threw; that exception still
                // reaches the Send caller, while queued handlers' exceptions are only logged.
                RunPosted();
                SynchronizationContext.SetSynchronizationContext(captured);
            }
        }
    }

    public void Send(Action handler) => Send<object?>(() => { handler(); return null; });

    public void Post(Action handler)
    {
        if (Monitor.IsEntered(_sync))
        {
            _posted.Enqueue(handler);
            return;
        }

        lock (_sync)
        {
            var captured = DropSynchronizationContext();
            try
            {
                RunLogged(handler);
                RunPosted();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(captured);
            }
        }
    }

    private static SynchronizationContext? DropSynchronizationContext()
    {
        var captured = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(null);
        return captured;
    }

    private void RunPosted()
    {
        while (_posted.Count > 0)
        {
            RunLogged(_posted.Dequeue());
        }
    }

    private void RunLogged(Action handler)
    {
        try
        {
            handler();
        }
        catch (Exception exception)
        {
            try
            {
                _logger.LogWarning(exception, "An engine loop handler failed");
            }
            catch (Exception)
            {
                // The logger threw: there is nowhere left to say it, and the loop must go on.
            }
        }
    }
}
