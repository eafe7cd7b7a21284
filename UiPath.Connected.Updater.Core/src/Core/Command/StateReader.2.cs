/*
 * Answers state queries for the command layer, mostly as a QueryFieldResult whose Ok flag says
 * whether the value could be found and whose Value is a string, with booleans written as "true" or
 * "false". Channel and URL reads come from the configuration and Group Policy. Engine reads check
 * the engine before touching engine state. ReadPlatformStatus combines the target platform, the
 * current platform and the stored last update error into one status name. The optional command
 * listener and change session window read as not busy and not allowed when null.
 */
using System.Linq;
using System.Threading.Tasks;
using UiPath.Connected.Updater.Core.StateManagement;
using UiPath.Connected.Updater.Shared;
using UiPath.Connected.Updater.Shared.GroupPolicy;
using UiPath.Connected.Updater.Shared.Online;

namespace UiPath.Connected.Updater.Core.Command;

/// <summary>
/// Read-only access to persisted updater state (configuration, channel list, group policy, engine).
/// Performs no writes, no network calls beyond the channel list cache, and forwards no commands.
/// </summary>
internal sealed class StateReader : IStateReader
{
    /// <summary>
    /// Joins the channel names in the ReadChannels value, one name per line.
    /// </summary>
    public const string ChannelsSeparator = "\n";

    private readonly IConfigurationProvider _configurationProvider;
    private readonly IGroupPolicyService _groupPolicyService;
    private readonly IChannelsListCache _channelsListCache;

    private readonly Core.Engine.IEngine _engine;
    private readonly Core.Engine.IEngineState _engineState;
    private readonly ILastUpdateErrorStore _lastUpdateErrorStore;
    private readonly ICommandListener _commandListener;
    private readonly Core.Engine.IChangeSessionWindow _changeSessionWindow;

    public StateReader(IConfigurationProvider configurationProvider, IGroupPolicyService groupPolicyService, IChannelsListCache channelsListCache, Core.Engine.IEngine engine, Core.Engine.IEngineState engineState, ILastUpdateErrorStore lastUpdateErrorStore, ICommandListener commandListener = null, Core.Engine.IChangeSessionWindow changeSessionWindow = null)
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
        // Group Policy channel wins over the configured channel.
        var groupPolicyChannel = _groupPolicyService.GetChannel();
        // A null configured name becomes empty, so the read is Ok even when no channel is
        // configured.
        var configured = _configurationProvider.GetConfiguration().ChannelName ?? string.Empty;
        // Example: a blank policy channel with "Stable" configured yields "Stable", while a policy
        // channel "Preview" yields "Preview" whatever is configured.
        var value = string.IsNullOrWhiteSpace(groupPolicyChannel) ? configured : groupPolicyChannel;

        return new QueryFieldResult {Ok = true, Value = value};
    }

    public async Task<QueryFieldResult> ReadChannels()
    {
        var url = _configurationProvider.GetConfiguration().ChannelsDownloadURL;
        if (string.IsNullOrWhiteSpace(url))
        {
            return new QueryFieldResult {Ok = false, Error = "Channels list URL is not configured"};
        }

        var channelJson = await _channelsListCache.GetAsync(url);
        // A null response, or one without a Channels list, is reported as a fetch failure rather
        // than as an empty list.
        if (channelJson?.Channels == null)
        {
            return new QueryFieldResult {Ok = false, Error = "Failed to fetch channels list"};
        }

        // Blank names are dropped before joining: names "A", "" and "B" give "A\nB", and an empty
        // list gives Ok with an empty string.
        var names = channelJson.Channels.Select(c => c.Name).Where(n => !string.IsNullOrWhiteSpace(n));
        return new QueryFieldResult {Ok = true, Value = string.Join(ChannelsSeparator, names)};
    }

    public QueryFieldResult ReadChannelsUri()
    {
        var value = _configurationProvider.GetConfiguration().ChannelsDownloadURL ?? string.Empty;
        return new QueryFieldResult {Ok = true, Value = value};
    }

    public QueryFieldResult ReadUpdateReadyOrRunning()
    {
        // Ok=false when the engine is unavailable.
        if (_engine == null || !_engine.IsRunning)
        {
            return new QueryFieldResult {Ok = false, Error = "Engine not available"};
        }

        var platform = _engineState.TargetPlatform;
        // A running engine with no target platform reports false; only the UpdateReady and
        // UpgradePackages statuses count as ready or running.
        var value = platform != null &&
                    (platform.Status == Core.Platform.PlatformStatus.UpdateReady ||
                     platform.Status == Core.Platform.PlatformStatus.UpgradePackages);

        return new QueryFieldResult {Ok = true, Value = value ? "true" : "false"};
    }

    public QueryFieldResult ReadAutoUpdateDisabled()
    {
        // Compared with true, so any other value from the policy service reads as not disabled,
        // and this read never fails.
        var disabled = _groupPolicyService.GetAutoUpdateDisabled() == true;
        return new QueryFieldResult {Ok = true, Value = disabled ? "true" : "false"};
    }

    public QueryFieldResult ReadFirstInstallPending()
    {
        // Unlike ReadUpdateReadyOrRunning, the engine not running is not a precondition failure.
        if (_engine == null)
        {
            return new QueryFieldResult {Ok = false, Error = "Engine not available"};
        }

        return new QueryFieldResult {Ok = true, Value = _engine.IsFirstInstallPending() ? "true" : "false"};
    }

    public QueryFieldResult ReadEngineBusy()
    {
        // Ok=false when the engine is unavailable.
        if (_engine == null)
        {
            return new QueryFieldResult { Ok = false, Error = "Engine not available" };
        }

        // Exclusive command locks live on the command listener, not the engine.
        var busy = _engine.IsBusy || (_commandListener?.IsExclusiveCommandRunning ?? false);
        return new QueryFieldResult { Ok = true, Value = busy ? "true" : "false" };
    }

    public QueryFieldResult ReadChannelChangeAllowed()
    {
        // A null window counts as closed, so channel change reads as not allowed.
        var allowed = _changeSessionWindow?.IsOpen ?? false;
        return new QueryFieldResult {Ok = true, Value = allowed ? "true" : "false"};
    }

    public QueryFieldResult ReadMaxAllowedVersion()
    {
        var value = _groupPolicyService.GetMaxAllowedVersion() ?? string.Empty;
        return new QueryFieldResult {Ok = true, Value = value};
    }

    public PlatformStatusPayload ReadPlatformStatus()
    {
        // Ok=false when the engine is unavailable, mirroring the other engine-backed reads.
        if (_engine == null || !_engine.IsRunning)
        {
            return new PlatformStatusPayload {Ok = false, Error = "Engine not available"};
        }

        var target = _engineState.TargetPlatform;
        var current = _engineState.CurrentPlatform;
        // Both versions are copied as they are, and either is null when that platform is absent.
        var payload = new PlatformStatusPayload
        {
            Ok = true,
            CurrentPlatformVersion = current?.PlatformVersion,
            TargetPlatformVersion = target?.PlatformVersion
        };

        // A target's status alone decides the result. Without a target, a missing current platform
        // means NoPlatformInstalled; otherwise a stored last error gives Error, and its absence
        // gives UpToDateAndHealthy.
        if (target != null)
        {
            // A target exists: a platform is installed or updating.
            switch (target.Status)
            {
                case Core.Platform.PlatformStatus.Delayed:
                case Core.Platform.PlatformStatus.UpdateReady:
                    payload.Status = "UpdateReadyNotTriggered";
                    break;
                case Core.Platform.PlatformStatus.DownloadUpdaterAndInstaller:
                case Core.Platform.PlatformStatus.InstallInstaller:
                case Core.Platform.PlatformStatus.InstallUpdater:
                case Core.Platform.PlatformStatus.Restarting:
                    payload.Status = "UpdaterUpdating";
                    break;
                case Core.Platform.PlatformStatus.Error:
                    FillError(payload, target);
                    break;
                // Any other target status is reported as the product downloading or updating.
                default:
                    payload.Status = "ProductDownloadingOrUpdating";
                    break;
            }

            return payload;
        }

        if (current == null)
        {
            payload.Status = "NoPlatformInstalled";
            return payload;
        }

        // No target and not installing: surface a persisted terminal error, else healthy.
        var stored = _lastUpdateErrorStore.Read();
        if (stored != null)
        {
            payload.Status = "Error";
            payload.ErrorCode = stored.Code;
            payload.ErrorText = ComposeErrorText(stored);
            // The stored error's version fills the target version, which is null here because no
            // target exists.
            payload.TargetPlatformVersion = stored.PlatformVersion;
        }
        else
        {
            payload.Status = "UpToDateAndHealthy";
        }

        return payload;
    }

    private void FillError(PlatformStatusPayload payload, Core.Platform.IPlatform target)
    {
        // Stored error details are used only when they belong to this target. For example, a
        // stored error for "1.0" while the target is "2.0" is ignored, and a generic code is built
        // instead.
        payload.Status = "Error";

        var stored = _lastUpdateErrorStore.Read();
        if (stored != null && stored.PlatformVersion == target.PlatformVersion)
        {
            payload.ErrorCode = stored.Code;
            payload.ErrorText = ComposeErrorText(stored);
        }
        else
        {
            // The generic code tells installer failures from updater failures by the target's
            // LastInstallErrorFromInstaller flag.
            payload.ErrorCode = target.LastInstallErrorFromInstaller ? "INSTALLER_ERROR" : "UPDATER_ERROR";
            payload.ErrorText = $"Update to platform {target.PlatformVersion} failed";
        }
    }

    private static string ComposeErrorText(LastUpdateError error)
    {
        // Example: Text "Install failed" with FailedAtUtc set gives "Install failed; first failed
        // at " followed by that time; with no time, the text is returned alone.
        return error.FailedAtUtc == null ? error.Text : $"{error.Text}; first failed at {error.FailedAtUtc}";
    }
}
