using Microsoft.Extensions.Logging;
using UiPath.Connected.Updater.Shared.EnvironmentVariables;

namespace UiPath.Connected.Updater.Core.Engine.Polling;

internal class PollingGenerator : IPollingGenerator
{
    private readonly object _lock = new();
    private readonly ILogger<PollingGenerator> _logger;
    private readonly int _interval;
    /// <summary>
    /// Armed at construction so a SkipWait before the first GetNext makes that first wait return at
    /// once.
    /// </summary>
    private TaskCompletionSource<bool> _skipSource = NewSkipSource();

    public PollingGenerator(
        IEnvironmentVariableService environmentVariableService,
        ILogger<PollingGenerator> logger)
    {
        // Read once per instance; the interval stays fixed for the generator's lifetime.
        _interval = environmentVariableService.GetPollingMilliseconds();
        _logger = logger;
    }

    /// <summary>
    /// Waits until the next polling cycle, unless SkipWait is called, which is the
    /// launcher saying "check again now, don't finish my delay first". Every
    /// caller loops on this method and doesn't care whether its wait was interrupted, it
    /// just waits again for the next cycle, so interruption isn't an exceptional outcome
    /// and isn't reported as one.
    /// </summary>
    /// <remarks>
    /// A fresh wait source is armed once this one has been resolved, one without that would
    /// stay completed for every wait after the first, collapsing the rest of this
    /// generator's lifetime into a busy loop nothing can ever interrupt again.
    /// </remarks>
    public async Task GetNext()
    {
        Task skip;
        // Snapshotting under the lock means a SkipWait made before this point is not lost: this
        // wait returns immediately.
        lock (_lock)
            skip = _skipSource.Task;

        var delayCts = new CancellationTokenSource();

        try
        {
            // WhenAny does not rethrow, so cancelling the delay afterwards never surfaces an
            // OperationCanceledException here.
            var winner = await Task.WhenAny(Task.Delay(_interval, delayCts.Token), skip);

            // The wait was interrupted, stop the delay rather than leaving it to run out on its own.
            if (winner == skip)
            {
                delayCts.Cancel();
                _logger.LogTrace("PollingGenerator wait skipped on request");
            }

            lock (_lock)
            {
                // Re-arm now that this one has been consumed, if another
                // SkipWait() landed while this wait was still unwinding, its source is the
                // live one already and stays, so the next wait returns at once.
                if (winner == skip || !_skipSource.Task.IsCompleted)
                    _skipSource = NewSkipSource();
            }
        }
        finally
        {
            delayCts.Dispose();
        }
    }

    public void SkipWait()
    {
        lock (_lock)
        {
            // TrySetResult ignores an already completed source, so several skips before the next
            // re-arm collapse into one.
            _skipSource.TrySetResult(true);
        }
    }

    /// <summary>
    /// Asynchronous continuations keep the waiter's resumption from running inline on the SkipWait
    /// caller while it holds the lock.
    /// </summary>
    private static TaskCompletionSource<bool> NewSkipSource()
        => new(TaskCreationOptions.RunContinuationsAsynchronously);
}
