/*
 * Declares update delay checks and overrides, including upgrade postponement and the next forced
 * upgrade date.
 */
namespace UiPath.Connected.Updater.Core.Delay;

public interface IDelayCoordinator
{
    void EnableDelay();
    bool CanProceed();
    bool CanPostponeUpgrade();

    void AllowPostponeUpdgrade();
    void ForceAllow();
    DateTime GetNextForcedUpgradeDate();
}
