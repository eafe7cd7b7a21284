/*
 * Lists platform statuses: install steps from NotInstalled through Completed, then Error,
 * UpdateReady and WaitingForUser.
 */
namespace UiPath.Connected.Updater.Core.Platform;

public enum PlatformStatus
{
    NotInstalled,
    DownloadUpdaterAndInstaller,
    InstallInstaller,
    InstallUpdater,
    Restarting,
    Downloading,
    Delayed,
    FirstInstall,
    UpgradePackages,
    Completed,

    Error,
    UpdateReady,
    WaitingForUser,
}
