/*
 * Declares failure counting and retry gating per updater version, with per-version Reset and an
 * overall ForceRetry.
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
