/*
 * Describes one platform version as the updater sees it: the versions taken from its manifests, a
 * mutable install Status, flags for how the upgrade is presented, and the steps that install it.
 * PlatformRepository builds instances and sets InstallerManifestPath, and sometimes Status, after
 * construction. InstallPlatform advances Status until it reaches a stopping point.
 */
using UiPath.Connected.Updater.Client.Telemetry;
using UiPath.Connected.Updater.Core.Delay;
using UiPath.Connected.Updater.Core.StateManagement;
using UiPath.Connected.Updater.Shared.Online.DataModels;

namespace UiPath.Connected.Updater.Core.Platform;

public interface IPlatform
{
    public string PlatformVersion { get; }
    public string UpdaterVersion { get; }
    public string InstallerVersion { get; }
    public PlatformStatus Status { get; set; }
    public string InstallerManifestPath { get; set; }
    public bool LastInstallErrorFromInstaller { get; }
    bool SilentUpgrade { get; set; }
    bool NotifyUpgradeResult { get; set; }
    IPlatform? PreviousPlatform { get; set; }

    public void CancelOperation();

    public Task InstallPlatform(IPlatform? currentPlatform, bool allowUpdaterUpdates, bool interactive, string sessionId);

    public void PrepareUnattendedInstall();

    public UpdaterMetadata GetUpdaterMetadata();
    public InstallerMetadata GetInstallerMetadata();

    public string GetUpdaterPackageName();
    public string GetInstallerPackageName();
}
