namespace UiPath.Connected.Updater.Core.StateManagement;

/// <summary>
/// Read/write access to the persisted last-update failure.
/// </summary>
public interface ILastUpdateErrorStore
{
    /// <summary>
    /// Returns the current persisted failure.
    /// </summary>
    LastUpdateError Read();

    /// <summary>
    /// Records a failure with <paramref name="code"/>, <paramref name="text"/> and the version under attempt.
    /// </summary>
    void RecordFailure(string code, string text, string platformVersion);

    /// <summary>
    /// Removes any persisted failure.
    /// </summary>
    void Clear();
}
