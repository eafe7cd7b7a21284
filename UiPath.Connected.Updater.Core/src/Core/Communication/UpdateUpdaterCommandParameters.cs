/*
 * Bundles a setup path, the install settings and a first-install flag into one record.
 */
namespace UiPath.Connected.Updater.Core.Communication
{
    /// <summary>
    /// Same fields as InstallCommandParameters plus UpdaterSetupPath and FirstInstall, but it is a
    /// separate type, so the two never compare equal.
    /// </summary>
    public record UpdateUpdaterCommandParameters(
        string UpdaterSetupPath,
        string PlatformConfigurationFile,
        string PlatformInstallFolder,
        string DownloadRoot,
        string InstallerManifestPath,
        string? SessionId,
        bool Interactive,
        bool PerUser,
        bool FirstInstall);
}
