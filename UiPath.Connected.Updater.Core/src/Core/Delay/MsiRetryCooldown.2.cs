/*
 * Tracks failed MSI installs for each updater version in persisted state and spaces out automatic
 * retries with a doubling delay. RecordFailure increments the stored count and writes the next
 * allowed time. CanRetry compares the current UTC time with that stored time, and Reset removes
 * both keys. ForceRetry sets an in-memory flag that lets the next CanRetry call pass for any
 * version, ignoring the stored time.
 */
using System;
using System.Globalization;
using UiPath.Connected.Updater.Core.StateManagement;

namespace UiPath.Connected.Updater.Core.Delay;

/// <summary>
/// Exponential backoff for automatic MSI retries, keyed by updater version.
/// Base 15 min, cap 8 hrs.
/// </summary>
internal class MsiRetryCooldown : IMsiRetryCooldown
{
    private const int BASE_DELAY_MINUTES = 15;
    private const int MAX_DELAY_MINUTES = 8 * 60;

    private readonly IStateManager _stateManager;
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

        var nextRetryRaw = _stateManager.GetKeyData(GetNextRetryKey(updaterVersion));
        // No stored timestamp means no failure has been recorded, so the retry may run.
        if (string.IsNullOrEmpty(nextRetryRaw))
        {
            return true;
        }

        // An unparsable timestamp allows the retry instead of blocking it.
        if (!DateTime.TryParse(nextRetryRaw, null, DateTimeStyles.RoundtripKind, out var nextRetry))
        {
            return true;
        }

        return DateTime.UtcNow >= nextRetry;
    }

    public int GetFailureCount(string updaterVersion)
    {
        // A missing or non-numeric count parses as zero.
        int.TryParse(_stateManager.GetKeyData(GetFailureCountKey(updaterVersion)), out var count);
        return count;
    }

    public void RecordFailure(string updaterVersion)
    {
        int.TryParse(_stateManager.GetKeyData(GetFailureCountKey(updaterVersion)), out var attempts);
        attempts++;

        // delay = BASE * 2^(attempts - 1), capped
        var delayMinutes = Math.Min(BASE_DELAY_MINUTES * Math.Pow(2, attempts - 1), MAX_DELAY_MINUTES);
        // Attempt 1 waits 15 minutes, attempt 2 waits 30 and attempt 3 waits 60; attempt 6 reaches
        // the 480-minute cap, and every later attempt stays at 480.
        var nextRetry = DateTime.UtcNow.AddMinutes(delayMinutes);

        _stateManager.AddKeyData(GetFailureCountKey(updaterVersion), attempts.ToString());
        _stateManager.AddKeyData(GetNextRetryKey(updaterVersion), nextRetry.ToString("O"));
    }

    public void ForceRetry() => _forceRetry = true;

    public void Reset(string updaterVersion)
    {
        _stateManager.RemoveKeyData(GetFailureCountKey(updaterVersion));
        _stateManager.RemoveKeyData(GetNextRetryKey(updaterVersion));
    }

    private static string GetFailureCountKey(string updaterVersion) => $"MSI_FAILURE_COUNT_{updaterVersion}";
    private static string GetNextRetryKey(string updaterVersion) => $"MSI_FAILURE_NEXT_RETRY_{updaterVersion}";
}
