using System;
using System.Globalization;
using UiPath.Connected.Updater.Core.ApplicationConstants;
using UiPath.Connected.Updater.Core.StateManagement;
using UiPath.Connected.Updater.Shared.EnvironmentVariables;
using UiPath.Connected.Updater.Shared.GroupPolicy;

namespace UiPath.Connected.Updater.Core.Delay;

/// <summary>
/// Coordinates delay logic to determine when an upgrade can happen.
/// </summary>
internal class DelayCoordinator : IDelayCoordinator
{
    /// <summary>
    /// In-memory copy of the delay start, persisted under DELAY_START_VALUE so a later invocation
    /// can restore it.
    /// </summary>
    private DateTime? _delayStart;
    private readonly IStateManager _stateManager;
    private readonly ICoreHostConstants _coreHostConstants;
    private readonly IGroupPolicyService _groupPolicyService;
    private readonly IEnvironmentVariableService _envService;
    private const string DELAY_START_VALUE = "DELAY_START_VALUE";
    private const string FIRST_POSTPONE_VALUE = "FIRST_POSTPONE_VALUE";
    private const string POSTPONE_DISABLED_VALUE = "POSTPONE_DISABLED_VALUE";
    private const string FIRST_DEFERRAL_VALUE = "FIRST_DEFERRAL_VALUE";
    // Time since first deferral after which the first postpone timer is set
    private const int MAX_DEFERRAL_DAYS = 7;
    private const int DEFAULT_MAX_POSTPONE_DAYS = 1;
    private bool _canPostponeUpgrade = true;

    /// <summary>
    /// Initializes a new instance of <see cref="DelayCoordinator"/> class.
    /// </summary>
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
    /// Determines whether the upgrade can proceed based on configured delay settings.
    /// </summary>
    public bool CanProceed()
    {
        // Restore state from JSON snapshot if in-memory state was lost between invocations.
        if (!_delayStart.HasValue)
        {
            var savedDelayStart = _stateManager.GetKeyData(DELAY_START_VALUE);
            if (!string.IsNullOrWhiteSpace(savedDelayStart))
            {
                _delayStart = DateTime.Parse(savedDelayStart, null, DateTimeStyles.RoundtripKind);
            }
        }

        bool canProceed = true;
        if (_delayStart != null)
        {
            // An environment override takes precedence over the host's default delay.
            var delayThreshold = _envService.GetDefaultDelayOverride() ?? _coreHostConstants.DefaultDelay;
            if (DateTime.UtcNow >= _delayStart + delayThreshold)
            {
                // Once the delay has elapsed it is cleared in memory and in storage, so the next
                // EnableDelay starts a fresh delay. Postpone availability is re-evaluated at the
                // same moment.
                _delayStart = null;
                _stateManager.RemoveKeyData(DELAY_START_VALUE);
                _canPostponeUpgrade = IsWithinPostponeWindow();
            }
            else
            {
                canProceed = false;
            }
        }

        return canProceed;
    }

    /// <summary>
    /// Allows upgrade to be postponed.
    /// </summary>
    public void AllowPostponeUpdgrade()
    {
        // Clears every postpone and deferral marker, so the next EnableDelay or RecordDeferral
        // opens a new window.
        _canPostponeUpgrade = true;
        _stateManager.RemoveKeyData(FIRST_POSTPONE_VALUE);
        _stateManager.RemoveKeyData(POSTPONE_DISABLED_VALUE);
        _stateManager.RemoveKeyData(FIRST_DEFERRAL_VALUE);
    }

    /// <summary>
    /// Records the first deferral if it hasn't been recorded yet, and sets a first postpone timer.
    /// </summary>
    public void RecordDeferral()
    {
        // The first call only stamps the first deferral and returns. The postpone timer is
        // considered only on later calls.
        if (!TryGetStoredUtc(FIRST_DEFERRAL_VALUE, out var firstDeferral))
        {
            _stateManager.AddKeyData(FIRST_DEFERRAL_VALUE, DateTime.UtcNow.ToString("O"));
            return;
        }

        // Only set a first postpone timer if it hasn't been set yet.
        if (DateTime.UtcNow >= firstDeferral + DayUnits(MAX_DEFERRAL_DAYS)
            && !TryGetStoredUtc(FIRST_POSTPONE_VALUE, out _))
        {
            // Stamped once, after MAX_DEFERRAL_DAYS day units since the first deferral. For
            // example, a deferral on day 0 followed by a call on day 7 or later sets it.
            _stateManager.AddKeyData(FIRST_POSTPONE_VALUE, DateTime.UtcNow.ToString("O"));
        }
    }

    /// <summary>
    /// Tries to get the stored date from the state manager.
    /// </summary>
    /// <param name="key">The key to get the date from.</param>
    /// <param name="value">The value to set to the date.</param>
    /// <returns>TRUE if the date is stored, FALSE otherwise.</returns>
    private bool TryGetStoredUtc(string key, out DateTime value)
    {
        value = default;
        var storedValue = _stateManager.GetKeyData(key);
        // A missing, blank or unparsable value returns false and leaves value at default.
        return !string.IsNullOrWhiteSpace(storedValue)
            && DateTime.TryParse(
                storedValue,
                null,
                DateTimeStyles.RoundtripKind,
                out value);
    }

    private TimeSpan DayUnits(int days)
    {
        var daySeconds = _envService.GetPostponeDaySeconds();

        // With an override of N seconds per day, days become days * N seconds. For example, 7 days
        // at 60 gives 420 seconds.
        return daySeconds == null ? TimeSpan.FromDays(days) : TimeSpan.FromSeconds(days * daySeconds.Value);
    }

    /// <summary>
    /// Determines whether the upgrade can still be postponed.
    /// </summary>
    public bool CanPostponeUpgrade()
    {
        // The persisted disabled marker blocks postponing even when the in-memory flag is still
        // true.
        if (!_canPostponeUpgrade || IsPostponeDisabled())
        {
            return false;
        }

        // A policy max of 0 forces the upgrade immediately; postpone availability ends then too.
        if (_groupPolicyService.GetMaxPostponeDays() == 0)
        {
            return false;
        }

        return IsWithinPostponeWindow();
    }

    private bool IsPostponeDisabled()
    {
        return !string.IsNullOrWhiteSpace(_stateManager.GetKeyData(POSTPONE_DISABLED_VALUE));
    }

    /// <summary>
    /// Enables delay by recording start time if not already set.
    /// </summary>
    public void EnableDelay()
    {
        // Restore state from JSON snapshot if in-memory state was lost between invocations.
        if (_delayStart == null)
        {
            var savedDelayStart = _stateManager.GetKeyData(DELAY_START_VALUE);
            if (!string.IsNullOrWhiteSpace(savedDelayStart))
            {
                _delayStart = DateTime.Parse(savedDelayStart, null, DateTimeStyles.RoundtripKind);
            }
        }

        // Only a newly started delay stamps the first postpone, and only if none is stored. This
        // anchors the postpone window to the first delay rather than to each restart.
        if (_delayStart == null)
        {
            _delayStart = DateTime.UtcNow;
            _stateManager.AddKeyData(DELAY_START_VALUE, _delayStart.Value.ToString("O"));
            if (string.IsNullOrWhiteSpace(_stateManager.GetKeyData(FIRST_POSTPONE_VALUE)))
            {
                _stateManager.AddKeyData(FIRST_POSTPONE_VALUE, DateTime.UtcNow.ToString("O"));
            }
        }
    }

    /// <summary>
    /// Forces immediate upgrade by clearing delay and deferral state.
    /// </summary>
    public void ForceAllow()
    {
        // Writing the disabled marker makes GetNextForcedUpgradeDate return now and
        // CanPostponeUpgrade return false until AllowPostponeUpdgrade clears it.
        _delayStart = null;
        _stateManager.RemoveKeyData(DELAY_START_VALUE);
        _stateManager.RemoveKeyData(FIRST_POSTPONE_VALUE);
        _stateManager.RemoveKeyData(FIRST_DEFERRAL_VALUE);
        _stateManager.AddKeyData(POSTPONE_DISABLED_VALUE, bool.TrueString);
        _canPostponeUpgrade = false;
    }

    private bool IsWithinPostponeWindow()
    {
        var forceUpgradeDate = GetNextForcedUpgradeDate();
        return DateTime.UtcNow < forceUpgradeDate;
    }

    public DateTime GetNextForcedUpgradeDate()
    {
        // The forced date is now, so IsWithinPostponeWindow is false.
        if (IsPostponeDisabled())
        {
            return DateTime.UtcNow;
        }

        var maxPostponeDays = _groupPolicyService.GetMaxPostponeDays();
        // A null or negative policy falls back to 1 day. A value of 0 is kept, so the forced date
        // equals the first postpone date.
        var maxDeferralDays = maxPostponeDays is null or < 0
            ? DEFAULT_MAX_POSTPONE_DAYS
            : maxPostponeDays.Value;

        _ = TryGetStoredUtc(FIRST_POSTPONE_VALUE, out var firstPostponeDate);

        // Without a stored first postpone, the window is measured from now and moves forward on
        // every call. With policy 3 and a first postpone at T, the forced date is T plus 3 day
        // units.
        return firstPostponeDate == default
               ? DateTime.UtcNow.Add(DayUnits(maxDeferralDays))
               : firstPostponeDate.Add(DayUnits(maxDeferralDays));
    }
}
