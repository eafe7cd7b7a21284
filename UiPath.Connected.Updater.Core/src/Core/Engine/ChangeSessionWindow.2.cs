using Microsoft.Extensions.Logging;

namespace UiPath.Connected.Updater.Core.Engine;

/// <summary>
/// Critical section that pauses all change activity while the Robot's high-level
/// Session Window drives a change. See <see cref="IChangeSessionWindow"/> for the
/// gate ordering.
/// </summary>
internal sealed class ChangeSessionWindow : IChangeSessionWindow
{
    private readonly object _lock = new();

    // Written under _lock, read lock-free by the poll loop.
    private volatile bool _open;

    public bool IsOpen => _open;

    public void Open()
    {
        lock (_lock)
        {
            _open = true;
        }
    }

    public void Close()
    {
        // Take the lock after the flag drops, so Close returns only once work already
        // running inside the window has finished.
        _open = false;
        lock (_lock)
        {
        }
    }

    /// <summary>
    /// Runs work under the lock only while open; work must not call Close or Open on another thread
    /// and wait for it, because both need this lock.
    /// </summary>
    public bool TryRun(Action work)
    {
        lock (_lock)
        {
            if (!_open)
            {
                return false;
            }

            work();
            return true;
        }
    }
}
