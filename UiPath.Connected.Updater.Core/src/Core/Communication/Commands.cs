/*
 * Defines a failure check for SetupResult values and immutable parameter records for an install
 * request and an updater self-install request.
 */
namespace UiPath.Connected.Updater.Core.Communication;

/// <summary>
/// True only for a run failure.
/// </summary>
public static class SetupResultExtensions
{
    /// <summary>
    /// Only Failed and InstallerFailed count as failure; any other SetupResult value returns false.
    /// </summary>
    public static bool IsFailure(this SetupResult result)
        => result == SetupResult.Failed || result == SetupResult.InstallerFailed;
}

/// <summary>
/// Positional record, so two instances with equal values compare equal.
/// </summary>
public record InstallCommandParameters(string PlatformConfigurationFile, string PlatformInstallFolder, string DownloadRoot, string InstallerManifestPath, string SessionId, bool Interactive, bool PerUser);

/// <summary>
/// Carries an updater self-install request.
/// </summary>
public record UpdateUpdaterCommandParameters(string UpdaterSetupPath, string PlatformConfigurationFile, string PlatformInstallFolder, string DownloadRoot, string InstallerManifestPath, string SessionId, bool Interactive, bool PerUser, bool FirstInstall);
