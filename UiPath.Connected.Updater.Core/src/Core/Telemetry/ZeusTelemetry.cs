/*
 * Adds updater-engine, state-persistence and channel-configuration tags on top of the base
 * activity tags. Each StartActivity call reads current values from the engine state, state manager
 * and configuration provider, so the tags reflect the moment the activity starts.
 */
using System.Diagnostics;
using UiPath.Connected.Updater.Core.Engine;
using UiPath.Connected.Updater.Core.Platform;
using UiPath.Connected.Updater.Core.StateManagement;
using UiPath.Connected.Updater.Api;
using UiPath.Connected.Updater.Core.ApplicationConstants;
using Microsoft.Extensions.Logging;

namespace UiPath.Connected.Updater.Core.Telemetry;

internal class ZeusTelemetry : BaseTelemetry
{
    private readonly IConfigurationProvider _configurationProvider;
    private readonly IEngineState _engineState;
    private readonly IStateManager _stateManager;

    public ZeusTelemetry(
        IConfigurationProvider configurationProvider,
        IActivityConfig activityConfig,
        IUpdaterService updaterService,
        IEngineState engineState,
        ICoreHostConstants coreHostConstants,
        ILogger<BaseTelemetry> logger,
        IStateManager stateManager)
        : base(activityConfig, updaterService, coreHostConstants, logger)
    {
        _configurationProvider = configurationProvider;
        _engineState = engineState;
        _stateManager = stateManager;
    }

    public override Activity? StartActivity(string activityName, ActivityKind kind = default, string traceId = "", string spanId = "")
    {
        var activity = base.StartActivity(activityName, kind, traceId, spanId);

        // Null when there is no current platform, and a null value leaves the tag off the
        // activity.
        activity?.SetTag("CurrentPlatformVersion", _engineState.CurrentPlatform?.PlatformVersion);

        // Surface accumulated state persistence failures as a per-activity tag.
        // Skipping zero-valued tags keeps the per-activity payload small in the
        // steady-state (no-failure) case.
        var saveFailures = _stateManager.SaveFailureCount;
        if (saveFailures > 0)
        {
            activity?.SetTag("StateSaveFailures", saveFailures);
        }

        // Target platform tags describe the platform the agent is trying to reach,
        // not just the one it's currently on.
        var targetPlatform = _engineState.TargetPlatform;
        // Version and status are set together or not at all.
        if (targetPlatform is not null)
        {
            activity?.SetTag("TargetPlatformVersion", targetPlatform.PlatformVersion);
            activity?.SetTag("TargetPlatformStatus", targetPlatform.Status);
        }

        // IsConfigured may trigger the provider's lazy file load. When it reports unconfigured,
        // the channel tags are skipped.
        if (_configurationProvider.IsConfigured())
        {
            var config = _configurationProvider.GetConfiguration();

            activity?.SetTag("UpdateChannel", config.ChannelName);
            // The channels URL passes through redaction before it is exported.
            activity?.SetTag("ChannelsListUrl", ChannelsUrlRedaction.Redact(config.ChannelsDownloadURL));
        }

        return activity;
    }
}
