/*
 * Lifecycle of the engine loop: not started, running or stopped.
 */
namespace UiPath.Connected.Updater.Core.Engine;

internal enum LoopState
{
    NotStarted,
    Running,
    Stopped,
}
