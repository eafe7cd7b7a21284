/*
 * Immutable positional record that groups the folder paths, manifest path, session id and two
 * flags for an uninstall command.
 */
namespace UiPath.Connected.Updater.Core.Communication
{
    public record UninstallCommandParameters(
        string PlatformInstallFolder,
        string DownloadRoot,
        string InstallerManifestPath,
        string SessionId,
        bool Interactive,
        bool PerUser
        )
    {
    }
}
