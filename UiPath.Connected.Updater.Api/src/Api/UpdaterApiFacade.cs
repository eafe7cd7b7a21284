using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UiPath.Connected.Updater.Api.Config;
using UiPath.Connected.Updater.Shared;

namespace UiPath.Connected.Updater.Api
{
    /// <summary>
    /// Implementations own resources released by Dispose.
    /// </summary>
    public interface IUpdaterService : IDisposable
    {
        /// <summary>Returns true if an update is available or running.</summary>
        Task<bool> IsUpdateAvailableOrRunning();
        Task<bool> ProbeUpdateAvailableOrRunning();
        Task<bool> StartUpdate(CancellationToken ct = default);
        void WriteSettings(string InstallationId, UpdaterApi updaterApiConfig);
        void RemoveSettings();
        string GetInstallationId();
        bool IsTelemetryEnabled();
        string GetTelemetryConnectionString();
        string GetCulture();
        string GetUpdaterAppPath();
        bool IsUsingConnectedPlatform();
        bool IsPerUser();
        ConnectedPlatformStatus GetConnectedPlatformStatus();
        KickstartResult KickstartConnectedUserHost();

        /// <summary>Gets the configured update channel name.</summary>
        Task<string> GetUpdateChannel();

        /// <summary>Sets the current update channel by name.</summary>
        Task<bool> SetUpdateChannel(string channelName);

        /// <summary>Sets the update channel by name against a specific channels URL.</summary>
        Task<bool> SetUpdateChannel(string channelName, string channelsUrl);

        /// <summary>Reads a channel's content from its channel manifest.</summary>
        Task<ChannelDetails> GetChannelDetails(string channelName, string channelsUrl);

        /// <summary>Gets available update channels.</summary>
        Task<IReadOnlyList<string>> GetUpdateChannels();

        /// <summary>Gets the channels metadata URI.</summary>
        Task<string> GetChannelsUri();

        /// <summary>Returns whether auto-update is disabled on the host.</summary>
        Task<bool> IsAutoUpdateDisabled();

        /// <summary>Sets or clears the host's auto-update opt-out.</summary>
        Task<bool> SetAutoUpdateDisabled(bool disabled);

        /// <summary>Requests updater status.</summary>
        Task<UpdaterState> QueryInfo(UpdaterInfoFlags flags = UpdaterInfoFlags.All);

        /// <summary>Checks whether a newer version is available.</summary>
        Task<CheckForUpdateResult> CheckForUpdate();

        /// <summary>Triggers an on-demand update.</summary>
        Task<TriggerUpdateOutcome> TriggerUpdate();

        /// <summary>Gets detailed status for installed platform components.</summary>
        Task<PlatformStatusResult> GetPlatformStatus();

        /// <summary>Gets a versioned installed-product snapshot.</summary>
        Task<InstalledProductsResult> GetInstalledProducts();

        /// <summary>Gets the maximum allowed version.</summary>
        Task<string?> GetMaxAllowedVersion();
    }

    /// <summary>Result of a <see cref="IUpdaterService.CheckForUpdate"/> call.</summary>
    public enum CheckForUpdateOutcome
    {
        /// <summary>The result is not available right now.</summary>
        Unavailable,
        /// <summary>A newer version is available.</summary>
        UpdateAvailable,
        /// <summary>No update is available.</summary>
        UpToDate,
        /// <summary>Policy currently excludes the newest version.</summary>
        DisallowedByPolicy,
        /// <summary>No platform installation was found.</summary>
        NoPlatformInstalled,
        /// <summary>The version metadata could not be verified.</summary>
        SignatureValidationFailed,
        /// <summary>The updater service is not running.</summary>
        ServiceNotRunning,
        /// <summary>An unexpected error occurred.</summary>
        Error
    }

    /// <summary>
    /// Per-machine and per-user match the isPerUser flag used by IConfigurationService.
    /// </summary>
    public enum ConnectedPlatformStatus
    {
        NotUsingConnectedPlatform,
        UsingConnectedPerMachine,
        UsingConnectedPerUser,
        UsingTraditionalPlatform = NotUsingConnectedPlatform
    }

    public interface IKickstartService
    {
        /// <summary>
        /// The status chooses which scope's host to start.
        /// </summary>
        KickstartResult KickstartConnectedUserHost(ConnectedPlatformStatus platformStatus);
    }

    public interface IPollService
    {
        /// <summary>
        /// Null while there are no subscribers; raisers must check before invoking.
        /// </summary>
        event EventHandler<EventArgs>? Tick;
    }

    /// <summary>
    /// Configuration implements this from UpdaterApi.
    /// </summary>
    public interface ITelemetryInfo
    {
        bool IsTelemetryEnabled();
        string GetTelemetryConnectionString();
    }

    /// <summary>
    /// isPerUser selects the scope. The id is passed apart from UpdaterApi because it lives in a
    /// separate file (LegacyInstallationId.File versus UpdaterApi.File).
    /// </summary>
    public interface IConfigurationService
    {
        Configuration Get(bool perUserMode);
        void Set(bool isPerUser, UpdaterApi apiConfig, LegacyInstallationId installationId);
        void Remove(bool isPerUser);
    }

    /// <summary>
    /// Exposes host-local diagnostics for reconciling installation identities.
    /// </summary>
    public interface IInstallationIdDiagnostics
    {
        /// <summary>Source used by the host-local installation identity.</summary>
        InstallationIdSource GetInstallationIdSource();

        /// <summary>True when the installation id sources disagree.</summary>
        bool HasInstallationIdConflict();
    }

    /// <summary>
    /// Ensures a host-local installation id exists.
    /// </summary>
    public interface IInstallationIdProvisioning
    {
        /// <summary>
        /// Adopts an existing id when one is present, otherwise generates and persists one.
        /// Returns where the id now in effect came from.
        /// </summary>
        InstallationIdSource EnsureInstallationId();
    }
}
