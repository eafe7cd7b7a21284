/*
 * Defines how each parameter record becomes a single command-line string for install, uninstall,
 * updater self-update or upgrade.
 */
namespace UiPath.Connected.Updater.Core.Communication;

public interface ISetupArgsBuilder
{
    string InstallCommand(InstallCommandParameters parameters);

    string UninstallCommand(UninstallCommandParameters parameters);

    string UpdateUpdaterCommand(UpdateUpdaterCommandParameters parameters);

    string UpgradeCommand(UpgradeCommandParameters parameters);
}
