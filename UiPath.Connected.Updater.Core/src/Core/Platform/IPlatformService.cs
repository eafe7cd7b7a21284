/*
 * Declares the platform lifecycle steps: updater-update checks, download, installing the installer
 * and the updater, first install, package upgrades, platform change, uninstall, and leftover
 * cleanup. FirstInstall and UpgradePackages return a SetupResult, while the other asynchronous
 * steps return a bool. CheckUpdaterUpdate answers in three states, and the cleanup methods return
 * void or a plain Task.
 */
using UiPath.Connected.Updater.Core.Communication;

namespace UiPath.Connected.Updater.Core.Platform;

public interface IPlatformService
{
    UpdaterUpdateCheck CheckUpdaterUpdate(string newVersion);

    Task<bool> ChangePlatform(IPlatform platform, bool interactive, string sessionId);
    Task<bool> UninstallPlatform(IPlatform platform, bool interactive, string sessionId);
    Task<bool> InstallUpdater(IPlatform platform, bool interactive, bool firstInstall, string sessionId);
    Task<SetupResult> FirstInstall(IPlatform platform, bool interactive, string callerId);
    Task<SetupResult> UpgradePackages(IPlatform currentPlatform, IPlatform platform);
    Task<bool> DownloadUpdaterAndInstaller(IPlatform platform);
    Task<bool> InstallInstaller(IPlatform currentPlatform, IPlatform targetPlatform);
    Task CleanupAfterUninstall(string installerVersion);
    void CleanupInstallerLeftovers(string currentInstallerVersion, string targetInstallerVersion);
    void CleanupUpdaterMsiLeftovers(string currentUpdaterVersion, string targetUpdaterVersion);
}
