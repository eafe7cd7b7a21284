/*
 * Declares sending install, update-updater, uninstall and upgrade commands to a given installer
 * version. Updating the updater yields only a bool, while the others yield a SetupResult.
 * LastInstallerExitCode is nullable, so callers must handle the case where no code is available.
 */
using UiPath.Connected.Common;

namespace UiPath.Connected.Updater.Core.Communication;

public interface ISetupCommunication
{
    Task<SetupResult> SendInstallCommand(InstallCommandParameters parameters, string installerVersion);
    Task<bool> SendUpdateUpdaterCommand(UpdateUpdaterCommandParameters parameters, string installerVersion);
    Task<SetupResult> SendUninstallCommand(UninstallCommandParameters parameters, string installerVersion);
    Task<SetupResult> SendUpgradeCommand(UpgradeCommandParameters parameters, string installerVersion);
    InstallerExitCodes? LastInstallerExitCode { get; }
}
