/*
 * Raises Tick on a repeating schedule with a one-shot timer that is re-armed only after the
 * handlers return, so ticks never overlap and the gap counts from the end of the previous tick.
 */
using System.Diagnostics;

namespace UiPath.Connected.Updater.Api;

/// <summary>
/// A poll service.
/// </summary>
public sealed class PollService : IPollService, IDisposable
{
    private static readonly TimeSpan DefaultInterval = TimeSpan.FromSeconds(30);

    private Timer? _timer;
    private readonly TimeSpan _interval;

    /// <inheritdoc />
    public event EventHandler<EventArgs>? Tick;

    /// <summary>
    /// Creates a new poll service.
    /// </summary>
    public PollService(TimeSpan? interval = null)
    {
        _interval = interval ?? DefaultInterval;
        // An infinite period makes the timer fire once; OnTick schedules each next firing.
        _timer = new Timer(OnTick, state: null, _interval, Timeout.InfiniteTimeSpan);
    }

    private void OnTick(object? state)
    {
        try
        {
            Tick?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            Trace.TraceError($"Error in Tick handler: {ex}");
        }

        // Re-arming runs even after a handler throws, so one failure doesn't stop polling.
        try
        {
            _timer?.Change(_interval, Timeout.InfiniteTimeSpan);
        }
        catch (ObjectDisposedException)
        {
            Trace.TraceInformation($"Timer disposed, no more polling");
        }
        catch (Exception ex)
        {
            Trace.TraceError($"Could not setup polling, error: {ex}");
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Exchange gives the timer to exactly one caller, and the null stops OnTick re-arming.
        var timer = Interlocked.Exchange(ref _timer, null);
        timer?.Dispose();
    }
}
