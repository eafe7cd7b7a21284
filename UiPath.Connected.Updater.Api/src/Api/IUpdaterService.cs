using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UiPath.Connected.Updater.Api.Config;
using UiPath.Connected.Updater.Shared;

namespace UiPath.Connected.Updater.Api;

public interface IUpdaterService : IDisposable
{
    // --- Legacy wire-protocol contract ---

    public Task<bool> IsUpdateAvailableOrRunning();

    /// <summary>
    /// Like <see cref="IsUpdateAvailableOrRunning"/>, but never self-heals: the settings load is
    /// probe-only, so a missing Registry key or a locally absent updater product is reported as
    /// unavailable and is not replaced. Use this from side-effect-free observers; the self-healing
    /// <see cref="IsUpdateAvailableOrRunning"/> stays the entry point for update initiation.
    /// </summary>
    public Task<bool> ProbeUpdateAvailableOrRunning();
    
    /// <summary>
    /// Unlike the probe, may self-heal settings before starting.
    /// </summary>
    public Task<bool> StartUpdate(CancellationToken ct = default);

    /// <summary>
    /// Overwrites both the API settings and the installation id for this scope.
    /// </summary>
    public void WriteSettings(string InstallationId, UpdaterApi updaterApiConfig);

    public void RemoveSettings();

    public string GetInstallationId();

    public bool IsTelemetryEnabled();

    public string GetTelemetryConnectionString();

    public string GetCulture();

    public string GetUpdaterAppPath();

    public bool IsUsingConnectedPlatform();

    public bool IsPerUser();

    public ConnectedPlatformStatus GetConnectedPlatformStatus();

    public KickstartResult KickstartConnectedUserHost();

    // --- Legacy runner wire-protocol command surface. ---

    public Task<string> GetUpdateChannel();

    public Task<bool> SetUpdateChannel(string channelName);

    public Task<IReadOnlyList<string>> GetUpdateChannels();

    public Task<string> GetChannelsUri();

    public Task<bool> IsAutoUpdateDisabled();

    /// <summary>
    /// Only members whose flag is set are queried; defaults to all.
    /// </summary>
    public Task<UpdaterState> QueryInfo(UpdaterInfoFlags flags = UpdaterInfoFlags.All);

    // --- Connected-platform (structured status) commands. ---

    public Task<CheckForUpdateResult> CheckForUpdate();

    public Task<TriggerUpdateOutcome> TriggerUpdate();

    public Task<PlatformStatusResult> GetPlatformStatus();

    public Task<InstalledProductsResult> GetInstalledProducts();

    public Task<string> GetMaxAllowedVersion();
}
