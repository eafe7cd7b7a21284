/*
 * Decisions after an update check: nothing to install, check failed, or install.
 */
namespace UiPath.Connected.Updater.Core.Engine;

internal enum PostCheckDecision
{
    NothingToInstall,
    CheckFailed,
    Install
}
