/*
 * Raises a Tick event over and over on a System.Threading.Timer, 30 seconds apart by default. The
 * timer fires once per arming and OnTick re-arms it after the handlers return, so ticks never
 * overlap and each gap is counted from the end of the previous tick. Dispose clears the shared
 * timer field so a tick in progress stops re-arming.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace UiPath.Connected.Updater.Api
{
    public sealed class PollService : IPollService, IDisposable
    {
        private static readonly TimeSpan DefaultInterval = TimeSpan.FromSeconds(30);

        private Timer? _timer;
        private readonly TimeSpan _interval;

        public event EventHandler<EventArgs>? Tick;

        public PollService(TimeSpan? interval = null)
        {
            _interval = interval ?? DefaultInterval;
            // Create a one-shot timer; we restart it at the end of each tick
            _timer = new Timer(OnTick, null, _interval, Timeout.InfiniteTimeSpan);
        }

        private void OnTick(object? state)
        {
            try
            {
                // Handler exceptions are logged and swallowed so that one failing poll does not
                // stop later ticks.
                Tick?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Error in Tick handler: {ex}");
            }

            try
            {
                // If disposed or closed, don't touch the timer
                _timer?.Change(_interval, Timeout.InfiniteTimeSpan);
            }
            catch (ObjectDisposedException)
            {
                // We've been disposed; stop polling
                Trace.TraceInformation("Timer disposed, no more polling");
            }
            catch (Exception e)
            {
                Trace.TraceError($"Could not setup polling, error: {e}");
            }
        }

        public void Dispose()
        {
            // The atomic swap makes repeated or concurrent Dispose calls dispose the timer just
            // once.
            var t = Interlocked.Exchange(ref _timer, null);
            t?.Dispose();
        }
    }
}
