/*
 * Declares sending install, update-updater, uninstall and upgrade commands, each passed the
 * installer version to use.
 */
using System.Reflection.Metadata.Ecma335;
using System.Threading.Tasks;
using UiPath.Connected.Updater.Core.Platform;

namespace UiPath.Connected.Updater.Core.Communication;

public interface ISetupCommunication
{
    Task<SetupResult> SendInstallCommand(InstallCommandParameters parameters, string installerVersion);
    /// <summary>
    /// Unlike the other three, this reports only success or failure as a bool.
    /// </summary>
    Task<bool> SendUpdateUpdaterCommand(UpdateUpdaterCommandParameters parameters, string installerVersion);

    Task<SetupResult> SendUninstallCommand(UninstallCommandParameters parameters, string installerVersion);
    Task<SetupResult> SendUpgradeCommand(UpgradeCommandParameters parameters, string installerVersion);
}

/// <summary>
/// The other three send methods return one of these values.
/// </summary>
public enum SetupResult
{
    Success,
    Delay,
    AsyncDownload,
    Failed,
    UpdateReady,
    InstallerFailed
}
