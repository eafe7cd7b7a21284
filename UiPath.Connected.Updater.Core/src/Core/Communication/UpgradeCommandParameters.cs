/*
 * Holds the inputs for building an upgrade command line. Five paths are required, and
 * NextForcedUpgradeDate is sent only by SetupArgsBuilderV3.
 */
namespace UiPath.Connected.Updater.Core.Communication;

public record UpgradeCommandParameters(
    string PlatformInstallFolder,
    string DownloadRoot,
    string InstallerManifestPath,
    bool PerUser,
    string PreviousInstallerManifest,
    string PreviousInstallerPath,
    bool CanPostponeUpgrade,
    DateTime NextForcedUpgradeDate,
    bool Silent = false,
    bool NotifyResult = false);
