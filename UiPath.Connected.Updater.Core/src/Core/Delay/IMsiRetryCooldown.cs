/*
 * Declares failure counting per updater version that decides whether a retry is allowed;
 * ForceRetry takes no version.
 */
namespace UiPath.Connected.Updater.Core.Delay;

public interface IMsiRetryCooldown
{
    bool CanRetry(string updaterVersion);
    int GetFailureCount(string updaterVersion);
    void RecordFailure(string updaterVersion);
    void Reset(string updaterVersion);
    void ForceRetry();
}
