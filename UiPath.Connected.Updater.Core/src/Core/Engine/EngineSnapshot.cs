/*
 * Immutable engine view: platforms from the constructor, loop, parked and work slot set by init,
 * with Empty holding nulls and defaults; LoopPass carries each pass's two flags.
 */
using UiPath.Connected.Updater.Core.Platform;

namespace UiPath.Connected.Updater.Core.Engine;

internal sealed record EngineSnapshot(IPlatform? Current, IPlatform? Target)
{
    public static EngineSnapshot Empty { get; } = new(Current: null, Target: null);

    public LoopState Loop { get; init; }
    public bool Parked { get; init; }
    public WorkKind? WorkHolder { get; init; }
}

internal readonly record struct LoopPass(bool IsManual, bool FirstOfRun);
