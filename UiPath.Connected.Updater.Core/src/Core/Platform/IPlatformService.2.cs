/*
 * Declares the platform lifecycle steps. These cover deciding whether the updater itself needs
 * updating, downloading and installing the updater and installer, first install, package upgrade,
 * change, uninstall, and cleanup of installer and updater leftovers. Most steps take the platform
 * to act on, and several also take an interactive flag and a session or caller identifier.
 */
using System.Threading.Tasks;
using UiPath.Connected.Updater.Core.Communication;

namespace UiPath.Connected.Updater.Core.Platform;

public interface IPlatformService
{
    bool IsUpdaterUpdateNeeded(string newVersion);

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

/// <summary>
/// The values run from NotInstalled through downloading, installing and restarting to Completed,
/// Error or UpdateReady. IPlatform.Status holds one of these.
/// </summary>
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
    UpdateReady
}

/// <summary>
/// Reasons a platform retrieval may not yield a new platform.
/// </summary>
public enum PlatformRetrievalError
{
    None,
    SignatureValidationFailed,
    Other,
    AlreadyUpToDate,
    PolicyCapped,
}
