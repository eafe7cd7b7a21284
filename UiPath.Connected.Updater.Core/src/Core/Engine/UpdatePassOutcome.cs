/*
 * Outcomes of one update pass, including busy, gated, unfinished and missing-install-tree passes.
 */
namespace UiPath.Connected.Updater.Core.Engine;

internal enum UpdatePassOutcome
{
    Busy,
    Gated,
    NothingToInstall,
    CheckFailed,
    Completed,
    Failed,
    NotFinished,
    InstallTreeMissing
}
