/*
 * Declares one platform version as the engine handles it: settable status and upgrade flags,
 * installer and updater versions, package names and metadata. Its install entry point,
 * InstallPlatform, receives the currently installed platform along with flags for updater updates
 * and interactivity, and a session id.
 */
using UiPath.Connected.Updater.Shared.Online.DataModels;

namespace UiPath.Connected.Updater.Core.Platform;

public interface IPlatform
{
    string PlatformVersion { get; }
    PlatformStatus Status { get; set; }
    bool LastInstallErrorFromInstaller { get; }
    bool SilentUpgrade { get; set; }
    bool NotifyUpgradeResult { get; set; }
    Task InstallPlatform(IPlatform currentPlatform, bool allowUpdaterUpdates, bool interactive, string sessionId);
    void CancelOperation();
    string InstallerManifestPath { get; }
    string InstallerVersion { get; }
    string UpdaterVersion { get; }
    string GetUpdaterPackageName();
    string GetInstallerPackageName();
    UpdaterMetadata GetUpdaterMetadata();
    InstallerMetadata GetInstallerMetadata();
    void PrepareUnattendedInstall();
}
