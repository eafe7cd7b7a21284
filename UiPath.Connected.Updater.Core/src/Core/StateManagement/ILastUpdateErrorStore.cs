/*
 * Declares reading, recording and clearing the last update failure, together with its platform
 * version.
 */
namespace UiPath.Connected.Updater.Core.StateManagement;

public interface ILastUpdateErrorStore
{
    LastUpdateError Read();

    void RecordFailure(string code, string text, string platformVersion);

    void Clear();
}
