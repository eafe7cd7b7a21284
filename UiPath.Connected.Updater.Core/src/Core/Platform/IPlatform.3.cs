/*
 * Declares one platform version. It covers its status, the installer and updater versions, package
 * names and metadata it bundles, and operations to install it over a current platform, cancel, or
 * prepare an unattended install.
 */
using UiPath.Connected.Updater.Shared.Online.DataModels;
using System.Threading.Tasks;
using UiPath.Connected.Updater.Core.Delay;

namespace UiPath.Connected.Updater.Core.Platform;

public interface IPlatform
{
    string PlatformVersion { get; }
    /// <summary>
    /// Status is settable, so callers move the platform through PlatformStatus values.
    /// </summary>
    public PlatformStatus Status { get; set; }
    public bool LastInstallErrorFromInstaller { get; }
    Task InstallPlatform(IPlatform currentPlatform, bool allowUpdaterUpdates, bool interactive, string sessionId);
    void CancelOperation();

    string InstallerManifestPath { get; }

    #region Package

    string InstallerVersion { get; }

    string UpdaterVersion { get; }

    string GetUpdaterPackageName();

    string GetInstallerPackageName();

    UpdaterMetadata GetUpdaterMetadata();

    InstallerMetadata GetInstallerMetadata();

    #endregion

    #region Repair

    void PrepareUnattendedInstall();

    #endregion
}
