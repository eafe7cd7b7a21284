using System;
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using UiPath.Connected.Updater.Core.Engine;
using UiPath.Connected.Updater.Core.StateManagement;
using UiPath.Connected.Updater.Shared.GroupPolicy;

namespace UiPath.Connected.Updater.Core.Command;

/// <summary>
/// Suppresses the self-update check for the window of an offline manual upgrade and
/// reinstates the original Auto-update setting once that upgrade succeeds, or at the
/// next Updater start once the upgraded platform is found.
/// </summary>
internal sealed class OfflineAutoUpdateFreeze(
    IStateManager stateManager,
    IConfigurationProvider configurationProvider,
    IGroupPolicyService groupPolicyService)
{
    /// <summary>
    /// A non-empty value under this state key means Engage turned auto-update off and the original
    /// setting has not yet been restored.
    /// </summary>
    internal const string RecordKey = "OFFLINE_AUTOUPDATE_FREEZE";

    // "<original>;<platformVersion>[;pending]": the platform version at freeze time (any
    // other installed version marks the upgrade as done), and "pending" marks a reported
    // success.
    private const string Unset = "unset"; // the original setting was unset
    /// <summary>
    /// Example: Engage with the setting unset at platform 1.2.3 stores "unset;1.2.3"; a reported
    /// success turns it into "unset;1.2.3;pending".
    /// </summary>
    private const char Separator = ';';
    private const string Pending = "pending";

    internal static OfflineAutoUpdateFreeze From(IServiceProvider serviceProvider) => new(
        serviceProvider.GetRequiredService<IStateManager>(),
        serviceProvider.GetRequiredService<IConfigurationProvider>(),
        serviceProvider.GetRequiredService<IGroupPolicyService>());

    /// <summary>
    /// Records the original Auto-update setting and suppresses the check, unless a
    /// managed policy governs it. Returns null if engaged or unneeded, or an
    /// error describing why the freeze could not be established.
    /// </summary>
    public string? Engage(string platformVersion)
    {
        var configuration = configurationProvider.GetConfiguration();
        // Checked before the record is read, so an unconfigured Updater leaves both the record and
        // the setting untouched.
        if (!configuration.IsConfigured)
        {
            return "Updater is not configured. Run the Configure command first.";
        }

        var recorded = stateManager.GetKeyData(RecordKey);
        if (!string.IsNullOrEmpty(recorded) && configuration.AutoUpdateDisabled != true)
        {
            // A record left by an earlier attempt while auto-update is not suppressed is
            // stale: discard it so this upgrade records afresh.
            Trace.TraceWarning($"Offline auto-update freeze: discarding a stale record ({recorded}); AutoUpdateDisabled is {ToText(configuration.AutoUpdateDisabled)}");
            if (!stateManager.TryRemoveKeyData(RecordKey))
            {
                return "A stale auto-update record could not be cleared; nothing was changed.";
            }

            // From here on this behaves as a first attempt: the current setting is captured as the
            // original.
            recorded = string.Empty;
        }

        // A managed policy governs auto-update, so no freeze is needed; only a record an
        // earlier attempt left behind is restored.
        if (groupPolicyService.GetAutoUpdateDisabled().HasValue)
        {
            // If the restore fails, the record stays and nothing else is changed.
            if (!string.IsNullOrEmpty(recorded) && !TryRestore(recorded))
            {
                return "The auto-update setting an earlier offline upgrade froze could not be restored; nothing was changed.";
            }

            Activity.Current?.SetTag("AutoUpdateFreeze", "SkippedPolicy");
            Trace.WriteLine("Offline auto-update freeze skipped: a managed AutoUpdateDisabled policy is set");
            return null;
        }

        // A kept record carries the original setting from the earlier attempt.
        var original = string.IsNullOrEmpty(recorded) ? ToText(configuration.AutoUpdateDisabled) : Original(recorded);
        // The record is written before the setting changes. If the change fails, a record is left
        // to settle rather than a freeze with no original to restore.
        if (!stateManager.TryAddKeyData(RecordKey, $"{original}{Separator}{platformVersion}"))
        {
            // Drop a partly written fresh record so a later manual upgrade records afresh.
            // A kept record is not ours to clear.
            if (string.IsNullOrEmpty(recorded))
            {
                stateManager.RemoveKeyData(RecordKey);
            }

            return "The original auto-update setting could not be recorded; nothing was changed.";
        }

        try
        {
            // Only a configured Updater is changed.
            if (configurationProvider.Update(current => current.IsConfigured ? current with { AutoUpdateDisabled = true } : null) is null)
            {
                return "Updater is not configured. Run the Configure command first.";
            }
        }
        catch (ConfigurationPersistenceException e)
        {
            return $"Auto-update could not be turned off for the upgrade: {e.Message}";
        }

        Activity.Current?.SetTag("AutoUpdateFreeze", "Engaged");
        return null;
    }

    /// <summary>
    /// Reinstates the original Auto-update setting once the upgrade reported success.
    /// </summary>
    public void Restore()
    {
        var recorded = stateManager.GetKeyData(RecordKey);
        if (string.IsNullOrEmpty(recorded))
        {
            return;
        }

        // Record the success first, so the next start can lift the freeze if the restore
        // below fails.
        if (!IsPending(recorded)
            && !stateManager.TryAddKeyData(RecordKey, $"{recorded}{Separator}{Pending}"))
        {
            Trace.TraceWarning("Offline auto-update freeze: the success could not be recorded; the start-time check falls back to the platform version");
        }

        // Original reads only the first field, so the record read above restores the same value
        // with or without the pending marker.
        if (TryRestore(recorded))
        {
            Activity.Current?.SetTag("AutoUpdateFreeze", "Restored");
            Trace.WriteLine($"Offline auto-update freeze lifted: AutoUpdateDisabled back to {Original(recorded)}");
        }
        else
        {
            Activity.Current?.SetTag("AutoUpdateFreeze", "RestoreFailed");
            Trace.TraceWarning("Offline auto-update freeze not fully lifted; the next offline upgrade settles it");
        }
    }

    /// <summary>
    /// Lifts a leftover freeze once its upgrade is known to have succeeded: the installed
    /// platform version differs from the one it was frozen at, or a success was recorded
    /// ("pending"). If auto-update is no longer suppressed, the record is dropped.
    /// </summary>
    public void SettleIfUpgraded(string currentPlatformVersion)
    {
        var recorded = stateManager.GetKeyData(RecordKey);
        if (string.IsNullOrEmpty(recorded))
        {
            return;
        }

        var frozenAt = FrozenAt(recorded);
        // Example: a freeze at "1.2.3" with "1.2.4" installed counts as upgraded, and case is
        // ignored. An empty or missing version on either side never counts.
        var upgraded = !string.IsNullOrEmpty(frozenAt)
            && !string.IsNullOrEmpty(currentPlatformVersion)
            && !string.Equals(frozenAt, currentPlatformVersion, StringComparison.OrdinalIgnoreCase);

        // There is neither a recorded success nor a version change, so the upgrade may still be
        // under way and the freeze stays.
        if (!IsPending(recorded) && !upgraded)
        {
            return;
        }

        if (configurationProvider.GetConfiguration().AutoUpdateDisabled != true)
        {
            // Auto-update is no longer suppressed: the record is stale, so drop it.
            if (!stateManager.TryRemoveKeyData(RecordKey))
            {
                Trace.TraceWarning("Offline auto-update freeze: a stale record was not cleared; the next start or offline upgrade drops it");
            }

            return;
        }

        // This point is reached only while auto-update is still suppressed.
        Trace.WriteLine($"Offline auto-update freeze from {frozenAt}: its upgrade succeeded (platform now {currentPlatformVersion}), lifting it");
        if (!TryRestore(recorded))
        {
            Trace.TraceWarning("Offline auto-update freeze not lifted at start; the next start retries");
        }
    }

    private bool TryRestore(string recorded)
    {
        try
        {
            var original = FromText(Original(recorded));
            configurationProvider.Update(current => current.IsConfigured ? current with { AutoUpdateDisabled = original } : null);
        }
        catch (ConfigurationPersistenceException e)
        {
            Trace.TraceWarning($"Offline auto-update freeze: AutoUpdateDisabled not restored: {e.Message}");
            return false;
        }

        // The record goes last, so a failed removal leaves the freeze to be retried at the
        // next start.
        return stateManager.TryRemoveKeyData(RecordKey);
    }

    private static string ToText(bool? value) => value switch
    {
        true => "true",
        false => "false",
        _ => Unset,
    };

    private static bool? FromText(string text) => text switch
    {
        _ when text == "true" => true,
        _ when text == "false" => false,
        _ => null, // Unset (or anything unreadable): back to unset
    };

    /// <summary>
    /// Example: "false;1.2.3;pending" gives "false". A record with no separator is returned whole.
    /// </summary>
    private static string Original(string recorded) => recorded.Split(Separator)[0];

    private static string FrozenAt(string recorded)
    {
        var parts = recorded.Split(Separator);

        // A record with no version field yields null, which SettleIfUpgraded treats as not
        // upgraded.
        return parts.Length > 1 ? parts[1] : null;
    }

    private static bool IsPending(string recorded)
    {
        var parts = recorded.Split(Separator);

        // Only an exact third field "pending" counts; other text or different casing does not.
        return parts.Length > 2 && parts[2] == Pending;
    }
}

/// <summary>
/// Settles a leftover auto-update freeze at process start against the installed
/// platform version.
/// </summary>
public static class OfflineAutoUpdateFreezeRecovery
{
    public static void SettleAtStart(IServiceProvider serviceProvider)
    {
        // A missing current platform passes null. Then only a recorded success can lift the
        // freeze.
        OfflineAutoUpdateFreeze.From(serviceProvider)
            .SettleIfUpgraded(serviceProvider.GetRequiredService<IEngineState>().CurrentPlatform?.PlatformVersion);
    }
}
