/*
 * Bundles the configuration file, install folder, download root, manifest path, optional session
 * and mode flags into one record.
 */
namespace UiPath.Connected.Updater.Core.Communication
{
    /// <summary>
    /// Positional record: its properties are init-only and equality compares every field by value;
    /// SessionId may be null.
    /// </summary>
    public record InstallCommandParameters(
        string PlatformConfigurationFile,
        string PlatformInstallFolder,
        string DownloadRoot,
        string InstallerManifestPath,
        string? SessionId,
        bool Interactive,
        bool PerUser);
}
