/*
 * Holds settable target and current platform references and contains no logic.
 */
using UiPath.Connected.Updater.Core.Platform;

namespace UiPath.Connected.Updater.Core.Engine;

internal class EngineState : IEngineState
{
    public IPlatform TargetPlatform { get; set; }

    public IPlatform CurrentPlatform { get; set; }
}
