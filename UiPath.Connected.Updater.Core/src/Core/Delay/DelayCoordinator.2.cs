using System;
using System.Globalization;
using UiPath.Connected.Updater.Core.ApplicationConstants;
using UiPath.Connected.Updater.Core.StateManagement;
using UiPath.Connected.Updater.Shared.EnvironmentVariables;
using UiPath.Connected.Updater.Shared.GroupPolicy;

namespace UiPath.Connected.Updater.Core.Delay;

/// <summary>
/// Coordinates the delay and postpone logic for Updater.Core's update orchestration.
/// Owns the delay-start timestamp used to wait before performing an upgrade,
/// as well as policy-driven limits on user postponement and resulting forced upgrade windows.
/// </summary>
internal class DelayCoordinator : IDelayCoordinator
{
    private DateTime? _delayStart;
    private readonly IStateManager _stateManager;
    private readonly ICoreHostConstants _coreHostConstants;
    private readonly IGroupPolicyService _groupPolicyService;
    private readonly IEnvironmentVariableService _envService;

    private const string DELAY_START_VALUE = "DELAY_START_VALUE";
    private const string FIRST_POSTPONE_VALUE = "FIRST_POSTPONE_VALUE";
    private const string POSTPONE_DISABLED_VALUE = "POSTPONE_DISABLED_VALUE";
    private const int DEFAULT_MAX_POSTPONE_DAYS = 1;

    // Defaults to true; set by AllowPostponeUpdgrade, cleared by ForceAllow and re-evaluated
    // by CanProceed when the delay window elapses.
    private bool _canPostponeUpgrade = true;

    public DelayCoordinator(
        IStateManager stateManager,
        ICoreHostConstants coreHostConstants,
        IGroupPolicyService groupPolicyService,
        IEnvironmentVariableService envService)
    {
        _stateManager = stateManager;
        _coreHostConstants = coreHostConstants;
        _groupPolicyService = groupPolicyService;
        _envService = envService;
    }

    /// <summary>
    /// Returns true when the configured delay has elapsed, allowing the upgrade to proceed.
    /// Lazily loads the prior delay-start timestamp from persistence on first call.
    /// </summary>
    public bool CanProceed()
    {
        // First, we check if the delay has been triggered
        if (_delayStart == null)
        {
            // Restores a delay started before a restart so the elapsed time keeps counting.
            var delayStartRaw = _stateManager.GetKeyData(DELAY_START_VALUE);
            if (!string.IsNullOrWhiteSpace(delayStartRaw))
            {
                // DateTime.Parse throws on a malformed stored value; the value is written with the
                // default ToString format.
                _delayStart = DateTime.Parse(delayStartRaw, null, DateTimeStyles.RoundtripKind);
            }
        }

        // If not, the upgrade should not wait, it will proceed with the upgrade
        if (_delayStart == null)
            return true;

        // An environment override, when present, replaces the host default delay.
        var delayToUse = _envService.GetDefaultDelayOverride() ?? _coreHostConstants.DefaultDelay;
        if (DateTime.UtcNow >= _delayStart + delayToUse)
        {
            // At this point we know the delay is over - we clear the delay data and re-evaluate
            // whether the user may still postpone, based on the postpone policy window.
            _delayStart = null;
            _stateManager.RemoveKeyData(DELAY_START_VALUE);

            // Postpone is re-evaluated only when the delay ends, so a window that closed during
            // the delay stops further postpones.
            _canPostponeUpgrade = IsWithinPostponeWindow();

            return true;
        }

        return false;
    }

    /// <summary>
    /// Re-opens the postpone window and clears any forced-disable state.
    /// </summary>
    public void AllowPostponeUpdgrade()
    {
        _canPostponeUpgrade = true;
        _stateManager.RemoveKeyData(FIRST_POSTPONE_VALUE);
        _stateManager.RemoveKeyData(POSTPONE_DISABLED_VALUE);
    }

    public bool CanPostponeUpgrade()
    {
        // A persisted disable marker blocks postponing even after a restart resets the in-memory
        // flag.
        if (!_canPostponeUpgrade || IsPostponeDisabled())
            return false;

        var maxDays = _groupPolicyService.GetMaxPostponeDays();
        // A policy of zero days disables postponing; a null or negative value falls back to one
        // day in GetNextForcedUpgradeDate.
        return maxDays != 0
            && IsWithinPostponeWindow();
    }

    private bool IsPostponeDisabled()
    {
        var postponeDisabled = _stateManager.GetKeyData(POSTPONE_DISABLED_VALUE);
        return !string.IsNullOrWhiteSpace(postponeDisabled);
    }

    /// <summary>
    /// Stamps the <c>DELAY_START_VALUE</c> timestamp if not already set. No-op when a delay is
    /// already in progress (so additional silent updates don't reset the elapsed clock).
    /// </summary>
    public void EnableDelay()
    {
        if (_delayStart == null)
        {
            var delayStartRaw = _stateManager.GetKeyData(DELAY_START_VALUE);
            if (!string.IsNullOrWhiteSpace(delayStartRaw))
            {
                _delayStart = DateTime.Parse(delayStartRaw, null, DateTimeStyles.RoundtripKind);
            }
        }

        if (_delayStart != null)
        {
            return;
        }

        _delayStart = DateTime.UtcNow;
        // Only the first delay writes this key, so repeated calls never extend the delay.
        _stateManager.AddKeyData(DELAY_START_VALUE, _delayStart.Value.ToString("O"));

        // Persist the first-postpone timestamp in the round-trip "O" format, only when the key
        // is absent, so the postpone deadline is anchored on the first delay.
        if (string.IsNullOrWhiteSpace(_stateManager.GetKeyData(FIRST_POSTPONE_VALUE)))
        {
            _stateManager.AddKeyData(FIRST_POSTPONE_VALUE, DateTime.UtcNow.ToString("O"));
        }
    }

    /// <summary>
    /// Clears all delay and postpone state and writes the <c>POSTPONE_DISABLED_VALUE</c> lockout —
    /// called when the upgrade must run immediately.
    /// </summary>
    public void ForceAllow()
    {
        _delayStart = null;
        _stateManager.RemoveKeyData(DELAY_START_VALUE);
        _stateManager.RemoveKeyData(FIRST_POSTPONE_VALUE);
        // Persisted so the lockout survives restarts until AllowPostponeUpdgrade clears it.
        _stateManager.AddKeyData(POSTPONE_DISABLED_VALUE, Boolean.TrueString);
        _canPostponeUpgrade = false;
    }

    private bool IsWithinPostponeWindow() => DateTime.UtcNow < GetNextForcedUpgradeDate();

    public DateTime GetNextForcedUpgradeDate()
    {
        // If postpone is disabled, the forced upgrade date is now.
        if (IsPostponeDisabled())
        {
            return DateTime.UtcNow;
        }

        var maxPostponeDays = _groupPolicyService.GetMaxPostponeDays();
        // Example: policy null or -3 gives 1 day; policy 5 gives 5 days.
        var postponeDays = maxPostponeDays is < 0 or null ? DEFAULT_MAX_POSTPONE_DAYS : (int)maxPostponeDays;
        var firstPostponeValue = _stateManager.GetKeyData(FIRST_POSTPONE_VALUE);
        if (string.IsNullOrWhiteSpace(firstPostponeValue)
            || !DateTime.TryParse(firstPostponeValue, null, DateTimeStyles.RoundtripKind, out var firstPostponeDateTime))
        {
            // With no readable first-postpone time the deadline is counted from now, so it moves
            // forward on every call.
            firstPostponeDateTime = DateTime.UtcNow;
        }

        var postponeDaySeconds = _envService.GetPostponeDaySeconds();
        // The environment can shrink a postpone day to a number of seconds; example: 3 days at 60
        // seconds each gives a 180-second window.
        var timeToForceUpgrade = postponeDaySeconds.HasValue
            ? TimeSpan.FromSeconds(postponeDays * postponeDaySeconds.Value)
            : TimeSpan.FromDays(postponeDays);

        var postponeDeadline = firstPostponeDateTime + timeToForceUpgrade;

        return postponeDeadline;
    }
}
