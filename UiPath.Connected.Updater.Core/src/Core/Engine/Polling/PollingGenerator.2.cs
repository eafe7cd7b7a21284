using Microsoft.Extensions.Logging;
using UiPath.Connected.Updater.Shared.EnvironmentVariables;
using UiPath.Connected.Updater.Shared.Logging;

namespace UiPath.Connected.Updater.Core.Engine.Polling;

internal class PollingGenerator : IPollingGenerator
{
    private readonly ILogger<PollingGenerator> _logger;
    private readonly int _interval;
    private readonly object _lock = new();
    private TaskCompletionSource<bool> _skipSource = NewSkipSource();

    public PollingGenerator(IEnvironmentVariableService environmentVariableService, ILogger<PollingGenerator> logger)
    {
        _interval = environmentVariableService.GetPollingMilliseconds();
        _logger = logger;
    }

    /// <summary>
    /// Completes after the polling interval or as soon as SkipWait is signaled, whichever comes
    /// first.
    /// </summary>
    public async Task GetNext()
    {
        // Capture the current skip source under the lock.
        Task skip;
        lock (_lock)
        {
            skip = _skipSource.Task;
        }

        // Run the timer independently so it can be cancelled if the skip fires first.
        using var delayCts = new CancellationTokenSource();
        // The skip task is captured before waiting so a SkipWait during the wait completes this
        // wait rather than a newer source.
        var completed = await Task.WhenAny(Task.Delay(_interval, delayCts.Token), skip);
        if (completed == skip)
        {
            // Cancels the pending delay so its timer does not keep running after the skip won.
            delayCts.Cancel();
            _logger.LogTrace("PollingGenerator wait skipped on request");
        }

        // Reset the skip source under the lock; a skip that was signaled after a timer wake is kept
        // so that the next wait returns immediately.
        lock (_lock)
        {
            // A source already signaled after a timer wake is left in place, so the next GetNext
            // returns at once instead of losing the skip.
            if (completed == skip || !_skipSource.Task.IsCompleted)
            {
                _skipSource = NewSkipSource();
            }
        }
    }

    /// <summary>
    /// Safe to call repeatedly; TrySetResult ignores signals on an already completed source.
    /// </summary>
    public void SkipWait()
    {
        lock (_lock)
        {
            _skipSource.TrySetResult(true);
        }
    }

    // RunContinuationsAsynchronously makes the awaiter resume on a thread-pool thread instead of
    // inline on the thread that called SkipWait.
    private static TaskCompletionSource<bool> NewSkipSource() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);
}
