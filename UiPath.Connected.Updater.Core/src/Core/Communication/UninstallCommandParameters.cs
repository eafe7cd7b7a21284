/*
 * Holds the inputs for building an uninstall command line, and the three path values are required.
 */
namespace UiPath.Connected.Updater.Core.Communication;

public record UninstallCommandParameters(
    string PlatformInstallFolder,
    string DownloadRoot,
    string InstallerManifestPath,
    string SessionId,
    bool Interactive,
    bool PerUser);
