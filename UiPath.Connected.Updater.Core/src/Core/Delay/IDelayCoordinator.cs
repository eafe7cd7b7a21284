/*
 * Declares the gate that decides whether an upgrade proceeds or is postponed, with deferral
 * tracking and a forced-upgrade date.
 */
namespace UiPath.Connected.Updater.Core.Delay;

public interface IDelayCoordinator
{
    void EnableDelay();
    void AllowPostponeUpdgrade();
    bool CanProceed();
    bool CanPostponeUpgrade();
    void ForceAllow();
    void RecordDeferral();
    DateTime GetNextForcedUpgradeDate();
}
