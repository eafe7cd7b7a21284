/*
 * Declares turning each setup parameter object (install, uninstall, updater update, upgrade) into
 * one command string.
 */
using UiPath.Connected.Updater.Core.Platform;

namespace UiPath.Connected.Updater.Core.Communication;

internal interface ISetupArgsBuilder
{
    string InstallCommand(InstallCommandParameters parameters);
    string UninstallCommand(UninstallCommandParameters parameters);
    string UpdateUpdaterCommand(UpdateUpdaterCommandParameters parameters);
    string UpgradeCommand(UpgradeCommandParameters parameters);
}
