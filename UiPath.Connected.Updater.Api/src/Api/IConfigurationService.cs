using UiPath.Connected.Updater.Api.Config;

namespace UiPath.Connected.Updater.Api;

/// <summary>
/// Configuration access for one installation scope (per-machine or per-user).
/// </summary>
public interface IConfigurationService
{
    /// <summary>
    /// Get the configuration for the given installation scope.
    /// Returns a Configuration with default values if the configuration file doesn't exist or cannot be read.
    /// </summary>
    /// <param name="isPerUser">Indicates whether the user-specific installation scope should be used. If false, the machine-wide scope is used.</param>
    /// <returns>The Configuration for the IUpdaterService</returns>
    Configuration Get(bool isPerUser);

    /// <summary>
    /// Persists the configuration for the given installation scope, overwriting settings if they already exist.
    /// </summary>
    /// <param name="isPerUser">Indicates whether the user-specific installation scope should be used. If false, the machine-wide scope is used.</param>
    void Set(bool isPerUser, UpdaterApi apiConfig, LegacyInstallationId installationId);

    /// <summary>
    /// Deletes the configuration for the given installation scope. If the configuration file doesn't exist, nothing happens.
    /// </summary>
    /// <param name="isPerUser">Indicates whether the user-specific installation scope should be used. If false, the machine-wide scope is used.</param>
    void Remove(bool isPerUser);
}
