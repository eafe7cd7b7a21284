/*
 * Answers status queries by reading, on every call, the persisted configuration, Group Policy, the
 * cached channels list, the engine and its state snapshot, and the last stored update error. Most
 * reads return a result with an Ok flag and either a string Value or an Error, so booleans travel
 * as "true"/"false" and lists as newline-joined names. Engine-dependent reads fail with "Engine
 * not available" instead of reporting a default. ReadPlatformStatus folds target platform,
 * installed platform and stored error into one status word with optional error details.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using UiPath.Connected.Updater.Core.ApplicationConstants;
using UiPath.Connected.Updater.Core.Engine;
using UiPath.Connected.Updater.Core.Platform;
using UiPath.Connected.Updater.Core.StateManagement;
using UiPath.Connected.Updater.Shared;
using UiPath.Connected.Updater.Shared.GroupPolicy;
using UiPath.Connected.Updater.Shared.Online;
using UiPath.Connected.Updater.Shared.Online.DataModels;

namespace UiPath.Connected.Updater.Core.Command;

/// <summary>
/// Core implementation of the <see cref="IStateReader"/> contract.
/// </summary>
internal sealed class StateReader : IStateReader
{
    /// <summary>
    /// Joins channel names in ReadChannels, so a caller splitting the Value must use the same
    /// single newline.
    /// </summary>
    public const string ChannelsSeparator = "\n";

    private readonly IConfigurationProvider _configurationProvider;
    private readonly IGroupPolicyService _groupPolicyService;
    private readonly IChannelsListCache _channelsListCache;
    private readonly IEngine _engine;
    private readonly IEngineState _engineState;
    private readonly ILastUpdateErrorStore _lastUpdateErrorStore;
    private readonly ICommandListener _commandListener;
    private readonly IChangeSessionWindow _changeSessionWindow;

    /// <summary>
    /// The listener and change-session window are optional. When they are null, ReadEngineBusy
    /// ignores exclusive commands and ReadChannelChangeAllowed answers "false".
    /// </summary>
    public StateReader(
        IConfigurationProvider configurationProvider,
        IGroupPolicyService groupPolicyService,
        IChannelsListCache channelsListCache,
        IEngine engine,
        IEngineState engineState,
        ILastUpdateErrorStore lastUpdateErrorStore,
        ICommandListener commandListener = null,
        IChangeSessionWindow changeSessionWindow = null)
    {
        _configurationProvider = configurationProvider;
        _groupPolicyService = groupPolicyService;
        _channelsListCache = channelsListCache;
        _engine = engine;
        _engineState = engineState;
        _lastUpdateErrorStore = lastUpdateErrorStore;
        _commandListener = commandListener;
        _changeSessionWindow = changeSessionWindow;
    }

    public QueryFieldResult ReadCurrentChannel()
    {
        // An active Group Policy channel overrides the persisted configuration.
        string policyChannel = _groupPolicyService.GetChannel();
        // A whitespace-only policy value counts as absent and falls back to the configured
        // channel. A missing configured name yields an empty Value rather than null.
        string channelName = policyChannel is null || string.IsNullOrWhiteSpace(policyChannel)
            ? _configurationProvider.GetConfiguration().ChannelName ?? string.Empty
            : policyChannel;
        return new QueryFieldResult { Ok = true, Value = channelName };
    }

    public async Task<QueryFieldResult> ReadChannels()
    {
        string channelsUrl = _configurationProvider.GetConfiguration().ChannelsDownloadURL;
        // Without a URL there is nothing to fetch, so the read fails instead of returning an empty
        // list.
        if (string.IsNullOrWhiteSpace(channelsUrl))
        {
            return new QueryFieldResult { Ok = false, Error = "Channels list URL is not configured" };
        }

        ChannelJson channelsList = await _channelsListCache.GetAsync(channelsUrl);
        // A null list and a list with null Channels both count as a fetch failure. An empty
        // Channels collection is still Ok, with an empty Value.
        if (channelsList?.Channels is null)
        {
            return new QueryFieldResult { Ok = false, Error = "Failed to fetch channels list" };
        }

        // Blank or null names are dropped, so channels "A", "" and "B" give "A\nB".
        string result = string.Join(
            ChannelsSeparator,
            channelsList.Channels.Select(c => c.Name).Where(n => !string.IsNullOrWhiteSpace(n)));
        return new QueryFieldResult { Ok = true, Value = result };
    }

    public QueryFieldResult ReadChannelsUri()
    {
        // This read is always Ok, and an unset URL comes back as an empty string, unlike
        // ReadChannels, which fails on it.
        return new QueryFieldResult
        {
            Ok = true,
            Value = _configurationProvider.GetConfiguration().ChannelsDownloadURL
                ?? string.Empty
        };
    }

    public QueryFieldResult ReadUpdateReadyOrRunning()
    {
        if (_engine is null || !_engine.IsRunning)
        {
            return new QueryFieldResult { Ok = false, Error = "Engine not available" };
        }

        IPlatform target = _engineState.Snapshot.Target;
        // Only UpdateReady and UpgradePackages count as ready. A null target or any other status
        // yields "false".
        bool ready = target is not null
            && (target.Status == UiPath.Connected.Updater.Core.Platform.PlatformStatus.UpdateReady
                || target.Status == UiPath.Connected.Updater.Core.Platform.PlatformStatus.UpgradePackages);
        return new QueryFieldResult { Ok = true, Value = ready ? "true" : "false" };
    }

    public QueryFieldResult ReadAutoUpdateDisabled()
    {
        bool disabled = AutoUpdateSetting.Resolve(_groupPolicyService, _configurationProvider).Disabled;
        return new QueryFieldResult { Ok = true, Value = disabled ? "true" : "false" };
    }

    public QueryFieldResult ReadFirstInstallPending()
    {
        if (_engine is null)
        {
            return new QueryFieldResult { Ok = false, Error = "Engine not available" };
        }

        return new QueryFieldResult { Ok = true, Value = _engine.IsFirstInstallPending() ? "true" : "false" };
    }

    public QueryFieldResult ReadEngineBusy()
    {
        // An unavailable engine is rejected, never reported as idle. A running exclusive command
        // counts as busy too.
        if (_engine is null)
        {
            return new QueryFieldResult { Ok = false, Error = "Engine not available" };
        }

        bool busy = _engine.IsBusy || _commandListener?.IsExclusiveCommandRunning == true;
        return new QueryFieldResult { Ok = true, Value = busy ? "true" : "false" };
    }

    public QueryFieldResult ReadChannelChangeAllowed()
        => new QueryFieldResult
        {
            Ok = true,
            Value = (_changeSessionWindow?.IsOpen == true) ? "true" : "false"
        };

    public QueryFieldResult ReadMaxAllowedVersion()
    {
        // An empty Value means no effective limit.
        return new QueryFieldResult
        {
            Ok = true,
            Value = _groupPolicyService.GetMaxAllowedVersion() ?? string.Empty
        };
    }

    /// <summary>
    /// The order of precedence is fixed. A target platform alone decides the status. With no
    /// target, a missing current platform gives NoPlatformInstalled; otherwise a stored last error
    /// gives Error, and only then UpToDateAndHealthy. Either version can be null.
    /// </summary>
    public PlatformStatusPayload ReadPlatformStatus()
    {
        if (_engine is null || !_engine.IsRunning)
        {
            return new PlatformStatusPayload { Ok = false, Error = "Engine not available" };
        }

        EngineSnapshot snapshot = _engineState.Snapshot;
        IPlatform target = snapshot.Target;
        IPlatform current = snapshot.Current;
        PlatformStatusPayload payload = new PlatformStatusPayload
        {
            Ok = true,
            CurrentPlatformVersion = current?.PlatformVersion,
            TargetPlatformVersion = target?.PlatformVersion
        };

        if (target is not null)
        {
            // Delayed, UpdateReady and WaitingForUser mean an update waits to be triggered. The
            // four updater steps map to UpdaterUpdating, and Error is handled by FillError. Any
            // status not listed falls through to ProductDownloadingOrUpdating.
            switch (target.Status)
            {
                case PlatformStatus.Delayed:
                case PlatformStatus.UpdateReady:
                case PlatformStatus.WaitingForUser:
                    payload.Status = "UpdateReadyNotTriggered";
                    break;
                case PlatformStatus.DownloadUpdaterAndInstaller:
                case PlatformStatus.InstallInstaller:
                case PlatformStatus.InstallUpdater:
                case PlatformStatus.Restarting:
                    payload.Status = "UpdaterUpdating";
                    break;
                case PlatformStatus.Error:
                    FillError(payload, target);
                    break;
                default:
                    payload.Status = "ProductDownloadingOrUpdating";
                    break;
            }

            return payload;
        }

        if (current is null)
        {
            payload.Status = "NoPlatformInstalled";
            return payload;
        }

        // With no target, a stored error is reported whatever its version, and
        // TargetPlatformVersion is replaced by the version that error belongs to.
        LastUpdateError error = _lastUpdateErrorStore.Read();
        if (error is not null)
        {
            payload.Status = "Error";
            payload.ErrorCode = error.Code;
            payload.ErrorText = ComposeErrorText(error);
            payload.TargetPlatformVersion = error.PlatformVersion;
            return payload;
        }

        payload.Status = "UpToDateAndHealthy";
        return payload;
    }

    // A stored error for the same target platform carries the detailed code and text; otherwise
    // the error is described from the platform itself.
    private void FillError(PlatformStatusPayload payload, IPlatform target)
    {
        payload.Status = "Error";
        LastUpdateError error = _lastUpdateErrorStore.Read();
        // The stored error is used only when its version equals the target's. An error stored for
        // a different target is ignored, and the generic code below is used instead.
        if (error is not null && error.PlatformVersion == target.PlatformVersion)
        {
            payload.ErrorCode = error.Code;
            payload.ErrorText = ComposeErrorText(error);
            return;
        }

        // LastInstallErrorFromInstaller chooses between the two generic codes, and the text names
        // only the target version.
        payload.ErrorCode = target.LastInstallErrorFromInstaller ? "INSTALLER_ERROR" : "UPDATER_ERROR";
        payload.ErrorText = "Update to platform " + target.PlatformVersion + " failed";
    }

    private static string ComposeErrorText(LastUpdateError error)
    {
        // The timestamp is appended in its default string form, e.g. "text; first failed at
        // <time>". Without it, the stored text is returned unchanged.
        if (error.FailedAtUtc != null)
        {
            return error.Text + "; first failed at " + error.FailedAtUtc;
        }

        return error.Text;
    }
}
