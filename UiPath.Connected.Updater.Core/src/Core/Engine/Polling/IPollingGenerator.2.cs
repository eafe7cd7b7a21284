/*
 * Declares awaiting the next poll and skipping the current wait.
 */
namespace UiPath.Connected.Updater.Core.Engine.Polling;

public interface IPollingGenerator
{
    Task GetNext();
    void SkipWait();
}
