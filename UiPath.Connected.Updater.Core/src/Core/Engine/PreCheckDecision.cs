/*
 * Decisions taken before an update check, ranging from skipping or refusing to checking or
 * installing a staged target.
 */
namespace UiPath.Connected.Updater.Core.Engine;

internal enum PreCheckDecision
{
    SkipInstallTreeMissing,
    Gated,
    RefuseNothingInstalled,
    Check,
    InstallStagedTarget,
    NoEligibleTarget
}
