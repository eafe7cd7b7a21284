using System;

namespace UiPath.Connected.Updater.Core.Engine;

/// <summary>
/// A gate between an event source — a provider's file watcher, which fires on any external write to
/// its folder — and the work that modifies that folder: the engine's installs and removals open the
/// window for their duration; the source checks it through <see cref="TryRun"/>. A write of our own
/// is the one whose resulting refresh must not re-enter us inside our own work; any write outside
/// our window — a driver dropped in, an install from a terminal, an operator edit — must be acted on.
/// </summary>
internal sealed class ChangeSessionWindow : IChangeSessionWindow
{
    private readonly object _lock = new();
    /// <summary>
    /// Volatile, because Close writes the flag outside the lock.
    /// </summary>
    private volatile bool _open;

    /// <summary>Whether a window is open — exposed for diagnostics and tests.</summary>
    public bool IsOpen => _open;

    /// <summary>Opens a window. Its close waits out any source already inside it.</summary>
    public void Open()
    {
        lock (_lock)
        {
            _open = true;
        }
    }

    /// <summary>
    /// Closes the window. Returns only after any source that has entered it has left — so a window
    /// closer who follows up with a refresh sees a folder at rest, never one mid-write.
    /// </summary>
    public void Close()
    {
        // The flag is cleared before the lock is taken, so callers arriving now are refused while
        // Close waits for one already inside.
        _open = false;
        lock (_lock)
        {
            // Drains any source still inside the window.
        }
    }

    /// <summary>
    /// Runs <paramref name="work"/> inside the window, if it is open. Holding the lock across the
    /// work is what makes Close drain us: a source calling with the window already closed gets
    /// false, and the flag is re-checked once inside the lock.
    /// </summary>
    public bool TryRun(Action work)
    {
        lock (_lock)
        {
            if (!_open)
            {
                return false;
            }

            // Close blocks until this returns, because the lock is held across the work.
            work();
            return true;
        }
    }
}
