/*
 * Declares turning each setup operation's parameter object into one command-line string for the
 * installer.
 */
namespace UiPath.Connected.Updater.Core.Communication;

internal interface ISetupArgsBuilder
{
    string InstallCommand(InstallCommandParameters parameters);
    string UninstallCommand(UninstallCommandParameters parameters);
    string UpdateUpdaterCommand(UpdateUpdaterCommandParameters parameters);
    string UpgradeCommand(UpgradeCommandParameters parameters);
}
