/*
 * Holds the engine snapshot as an immutable record swapped whole: reads take the volatile
 * reference without locking, while writes go through Update, whose lock keeps each
 * read-modify-write from losing another writer's change.
 */
using UiPath.Connected.Updater.Core.Platform;

namespace UiPath.Connected.Updater.Core.Engine;

internal class EngineState : IEngineState
{
    private readonly object _writeLock = new();
    private volatile EngineSnapshot _snapshot = EngineSnapshot.Empty;

    public IPlatform? TargetPlatform
    {
        get => _snapshot.Target;
        set => Update(s => s with { Target = value });
    }

    public IPlatform? CurrentPlatform
    {
        get => _snapshot.Current;
        set => Update(s => s with { Current = value });
    }

    public EngineSnapshot Snapshot => _snapshot;

    public void Update(Func<EngineSnapshot, EngineSnapshot> change)
    {
        lock (_writeLock)
        {
            _snapshot = change(_snapshot);
        }
    }
}
