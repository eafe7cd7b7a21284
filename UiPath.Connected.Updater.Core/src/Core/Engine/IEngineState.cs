/*
 * Declares shared engine state: settable current and target platforms, plus a snapshot that is
 * replaced through a change function.
 */
using UiPath.Connected.Updater.Core.Platform;

namespace UiPath.Connected.Updater.Core.Engine;

internal interface IEngineState
{
    IPlatform TargetPlatform { get; set; }
    IPlatform CurrentPlatform { get; set; }
    EngineSnapshot Snapshot { get; }
    void Update(Func<EngineSnapshot, EngineSnapshot> change);
}
