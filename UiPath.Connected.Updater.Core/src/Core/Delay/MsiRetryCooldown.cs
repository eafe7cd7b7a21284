/*
 * Tracks installer failures per updater version with exponential back-off, storing a failure count
 * and a next retry time under version-specific keys in the state manager. RecordFailure raises the
 * count and moves the retry time forward, CanRetry compares that time with the current UTC time,
 * and Reset removes both keys.
 */
using System;
using UiPath.Connected.Updater.Core.StateManagement;

namespace UiPath.Connected.Updater.Core.Delay;

/// <summary>
/// Durable exponential back-off tracker that survives process restarts.
/// </summary>
internal class MsiRetryCooldown : IMsiRetryCooldown
{
    private const int BASE_DELAY_MINUTES = 15;
    private const int MAX_DELAY_MINUTES = 480; // 8 hours
    private readonly IStateManager _stateManager;
    /// <summary>
    /// One-shot bypass held only in memory and not tied to a version; the next CanRetry call, for
    /// any version, consumes it.
    /// </summary>
    private bool _forceRetry;

    public MsiRetryCooldown(IStateManager stateManager)
    {
        _stateManager = stateManager;
    }

    public bool CanRetry(string updaterVersion)
    {
        if (_forceRetry)
        {
            _forceRetry = false;
            return true;
        }

        var nextRetryKey = GetNextRetryKey(updaterVersion);
        var nextRetryStr = _stateManager.GetKeyData(nextRetryKey);
        if (string.IsNullOrEmpty(nextRetryStr))
        {
            return true;
        }

        // A stored time that fails to parse counts as no cooldown rather than blocking retries.
        if (!DateTime.TryParse(nextRetryStr, null, System.Globalization.DateTimeStyles.RoundtripKind, out var nextRetry))
        {
            return true;
        }

        return DateTime.UtcNow >= nextRetry;
    }

    public int GetFailureCount(string updaterVersion)
    {
        var countStr = _stateManager.GetKeyData(GetFailureCountKey(updaterVersion));
        int.TryParse(countStr, out var count);
        return count;
    }

    public void RecordFailure(string updaterVersion)
    {
        var countStr = _stateManager.GetKeyData(GetFailureCountKey(updaterVersion));
        // A missing or non-numeric count leaves count at 0, so the first failure becomes 1.
        int.TryParse(countStr, out var count);
        count++;

        // The delay doubles from 15 minutes with each failure and is capped at 480: count 3 gives
        // 60, count 6 gives exactly 480, and count 7 would be 960 but is clamped to 480.
        var delayMinutes = (int)Math.Min(BASE_DELAY_MINUTES * Math.Pow(2, count - 1), MAX_DELAY_MINUTES);
        var nextRetry = DateTime.UtcNow.AddMinutes(delayMinutes);

        _stateManager.AddKeyData(GetFailureCountKey(updaterVersion), count.ToString());
        _stateManager.AddKeyData(GetNextRetryKey(updaterVersion), nextRetry.ToString("O"));
    }

    public void ForceRetry()
    {
        _forceRetry = true;
    }

    public void Reset(string updaterVersion)
    {
        _stateManager.RemoveKeyData(GetFailureCountKey(updaterVersion));
        _stateManager.RemoveKeyData(GetNextRetryKey(updaterVersion));
    }

    private static string GetFailureCountKey(string updaterVersion) => $"MSI_FAILURE_COUNT_{updaterVersion}";

    private static string GetNextRetryKey(string updaterVersion) => $"MSI_FAILURE_NEXT_RETRY_{updaterVersion}";
}
