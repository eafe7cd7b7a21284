/*
 * Builds setup command lines as one string: a verb followed by option flags, with path and ID
 * values wrapped in double quotes. The segments are evaluated left to right, so the first required
 * value that is null or empty throws ArgumentNullException naming that property, and no string is
 * returned. Optional values and false flags add nothing. All four methods are virtual, so
 * subclasses can extend the returned text.
 */
using System;
using UiPath.Connected.Updater.Shared.Extensions;

namespace UiPath.Connected.Updater.Core.Communication;

/// <summary>
/// This is the first version of the SetupArgsBuilder with the
/// original arguments.
/// </summary>
internal class SetupArgsBuilderV1 : ISetupArgsBuilder
{
    /// <summary>
    /// Requires PlatformInstallFolder, DownloadRoot and InstallerManifestPath; the configuration
    /// file and session ID are optional.
    /// </summary>
    public virtual string InstallCommand(InstallCommandParameters parameters)
    {
        // Example: no configuration, folder C:\P, root C:\D, manifest m.json, session s1,
        // Interactive false and PerUser true give install --platformInstallFolder "C:\P"
        // --downloadRoot "C:\D" --manifest "m.json" --sessionId "s1" --silent --perUser; --silent
        // is added when Interactive is false.
        return $"install" +
               $"{(string.IsNullOrEmpty(parameters.PlatformConfigurationFile) ? string.Empty : $" --configuration \"{parameters.PlatformConfigurationFile}\"")}" +
               $"{(string.IsNullOrEmpty(parameters.PlatformInstallFolder) ? throw new ArgumentNullException(nameof(parameters.PlatformInstallFolder)) : $" --platformInstallFolder \"{parameters.PlatformInstallFolder}\"")}" +
               $"{(string.IsNullOrEmpty(parameters.DownloadRoot) ? throw new ArgumentNullException(nameof(parameters.DownloadRoot)) : $" --downloadRoot \"{parameters.DownloadRoot.TrimTrailSlash()}\"")}" +
               $"{(string.IsNullOrEmpty(parameters.InstallerManifestPath) ? throw new ArgumentNullException(nameof(parameters.InstallerManifestPath)) : $" --manifest \"{parameters.InstallerManifestPath}\"")}" +
               $"{(string.IsNullOrEmpty(parameters.SessionId) ? string.Empty : $" --sessionId \"{parameters.SessionId}\"")}" +
               $"{(parameters.Interactive ? string.Empty : " --silent")}" +
               $"{(parameters.PerUser ? " --perUser" : string.Empty)}";
    }

    /// <summary>
    /// Takes the same arguments and checks as InstallCommand, without --configuration.
    /// </summary>
    public virtual string UninstallCommand(UninstallCommandParameters parameters)
    {
        return $"uninstall" +
               $"{(string.IsNullOrEmpty(parameters.PlatformInstallFolder) ? throw new ArgumentNullException(nameof(parameters.PlatformInstallFolder)) : $" --platformInstallFolder \"{parameters.PlatformInstallFolder}\"")}" +
               $"{(string.IsNullOrEmpty(parameters.DownloadRoot) ? throw new ArgumentNullException(nameof(parameters.DownloadRoot)) : $" --downloadRoot \"{parameters.DownloadRoot.TrimTrailSlash()}\"")}" +
               $"{(string.IsNullOrEmpty(parameters.InstallerManifestPath) ? throw new ArgumentNullException(nameof(parameters.InstallerManifestPath)) : $" --manifest \"{parameters.InstallerManifestPath}\"")}" +
               $"{(string.IsNullOrEmpty(parameters.SessionId) ? string.Empty : $" --sessionId \"{parameters.SessionId}\"")}" +
               $"{(parameters.Interactive ? string.Empty : " --silent")}" +
               $"{(parameters.PerUser ? " --perUser" : string.Empty)}";
    }

    /// <summary>
    /// Nothing is required here: with every value empty or false, the result is just
    /// upgrade-updater. The session ID is sent as --callerId instead of --sessionId, and there is
    /// no --silent or --downloadRoot.
    /// </summary>
    public virtual string UpdateUpdaterCommand(UpdateUpdaterCommandParameters parameters)
    {
        return $"upgrade-updater" +
               $"{(string.IsNullOrEmpty(parameters.UpdaterSetupPath) ? string.Empty : $" --updater-path \"{parameters.UpdaterSetupPath}\"")}" +
               $"{(string.IsNullOrEmpty(parameters.PlatformConfigurationFile) ? string.Empty : $" --configuration \"{parameters.PlatformConfigurationFile}\"")}" +
               $"{(parameters.PerUser ? " --perUser" : string.Empty)}" +
               $"{(parameters.FirstInstall ? " --upgradeForFirstInstall" : string.Empty)}" +
               $"{(string.IsNullOrEmpty(parameters.SessionId) ? string.Empty : $" --callerId \"{parameters.SessionId}\"")}";
    }

    /// <summary>
    /// Five strings are required and checked in order, so if both PlatformInstallFolder and
    /// DownloadRoot are empty, the exception names PlatformInstallFolder. The previous manifest and
    /// installer are sent as --currentManifest and --currentInstaller, and there is no session ID
    /// or --silent flag.
    /// </summary>
    public virtual string UpgradeCommand(UpgradeCommandParameters parameters)
    {
        return $"upgrade" +
               $"{(string.IsNullOrEmpty(parameters.PlatformInstallFolder) ? throw new ArgumentNullException(nameof(parameters.PlatformInstallFolder)) : $" --platformInstallFolder \"{parameters.PlatformInstallFolder}\"")}" +
               $"{(string.IsNullOrEmpty(parameters.DownloadRoot) ? throw new ArgumentNullException(nameof(parameters.DownloadRoot)) : $" --downloadRoot \"{parameters.DownloadRoot.TrimTrailSlash()}\"")}" +
               $"{(string.IsNullOrEmpty(parameters.InstallerManifestPath) ? throw new ArgumentNullException(nameof(parameters.InstallerManifestPath)) : $" --manifest \"{parameters.InstallerManifestPath}\"")}" +
               $"{(parameters.PerUser ? " --perUser" : string.Empty)}" +
               $"{(string.IsNullOrEmpty(parameters.PreviousInstallerManifest) ? throw new ArgumentNullException(nameof(parameters.PreviousInstallerManifest)) : $" --currentManifest \"{parameters.PreviousInstallerManifest}\"")}" +
               $"{(string.IsNullOrEmpty(parameters.PreviousInstallerPath) ? throw new ArgumentNullException(nameof(parameters.PreviousInstallerPath)) : $" --currentInstaller \"{parameters.PreviousInstallerPath}\"")}" +
               $"{(parameters.CanPostponeUpgrade ? " --canPostponeUpgrade" : string.Empty)}";
    }
}
