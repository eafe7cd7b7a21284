/*
 * Wraps an external updater launcher process behind the IUpdaterService API. Each query or action
 * starts the launcher with a command line, waits a bounded time, and maps its exit code and any
 * captured stdout JSON into result types. Create builds a MiniDi container with file system,
 * configuration, kickstart and process-starting services, merges in any injected collection, and
 * hands it to the private constructor. The per-user or per-machine mode is set once, either by the
 * caller or from configuration, and launcher commands and most configuration reads depend on it.
 * When polling is requested, each PollService tick refreshes a cached update flag that
 * IsUpdateAvailableOrRunning returns without starting a process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using UiPath.Connected.Updater.Api.Config;
using UiPath.Connected.Updater.Api.FileSystem;
using UiPath.Connected.Updater.Api.Processes;
using UiPath.Connected.Updater.Shared;

namespace UiPath.Connected.Updater.Api;

public sealed class UpdaterService : IUpdaterService, IDisposable, IInstallationIdDiagnostics
{
    /// <summary>
    /// Channel names are 1 to 128 letters, digits, dots, underscores or hyphens, so a name stays a
    /// single token on the set_channel command line.
    /// </summary>
    private static readonly Regex ValidChannelName = new(@"^[A-Za-z0-9._-]{1,128}$", RegexOptions.Compiled);
    private readonly UiPath.Connected.MiniDi.ServiceProvider _serviceProvider;
    /// <summary>
    /// Null until SetPerUser runs; IsPerUser throws while it is null, so every configuration-backed
    /// method and every launcher command needs the mode resolved first.
    /// </summary>
    private bool? _isPerUser;
    private IPollService? _pollService;
    /// <summary>
    /// Written on the poll timer thread and read by callers; volatile so IsUpdateAvailableOrRunning
    /// sees the latest result. It stays false until the first poll or probe.
    /// </summary>
    private volatile bool _isUpdateAvailableOrRunning;
    /// <summary>
    /// Default wait for launcher commands; check_for_update and trigger_update use the longer
    /// network timeout instead.
    /// </summary>
    private const int ExecuteCommandTimeoutMs = 20000;
    private const int NetworkCommandTimeoutMs = 60000;

    /// <summary>
    /// Private, so instances only come from Create, which always registers the default services
    /// first.
    /// </summary>
    private UpdaterService(bool? isPerUser, bool pollForUpdates, UiPath.Connected.MiniDi.ServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
        // With no explicit mode, configuration decides: a per-user Connected Platform setup wins
        // over per-machine, and with neither the mode stays unset.
        if (isPerUser == null)
        {
            // otherwise try to automatically detect
            var status = GetConnectedPlatformStatus();
            if (status != ConnectedPlatformStatus.NotUsingConnectedPlatform)
            {
                isPerUser = status == ConnectedPlatformStatus.UsingConnectedPerUser;
            }
        }

        // Polling is wired only when a mode is known, because every tick runs a launcher command
        // that calls IsPerUser; without a mode, mode-dependent methods throw until SetPerUser is
        // called.
        if (isPerUser != null)
        {
            SetPerUser(isPerUser.Value);
            if (pollForUpdates)
            {
                // Create registers IPollService under the same pollForUpdates flag, so it is
                // available here.
                _pollService = _serviceProvider.GetRequiredService<IPollService>();
                _pollService.Tick += PollingService_Tick;
            }
        }
    }

    private void PollingService_Tick(object? sender, EventArgs e)
    {
        // Runs on the poll timer thread; a failed or timed-out command reads as false and clears
        // the cached flag.
        _isUpdateAvailableOrRunning = CheckUpdateReadyOrRunning();
    }

    /// <summary>
    /// Stores the settings in the configuration for the current mode, with the given installation
    /// ID wrapped as a legacy ID.
    /// </summary>
    public void WriteSettings(string InstallationId, UpdaterApi updaterApiConfig)
    {
        _serviceProvider.GetRequiredService<IConfigurationService>().Set(IsPerUser(), updaterApiConfig, new LegacyInstallationId { InstallationId = InstallationId });
    }

    public void RemoveSettings()
    {
        _serviceProvider.GetRequiredService<IConfigurationService>().Remove(IsPerUser());
    }

    /// <summary>
    /// This getter and those below ask the configuration service for the current mode's
    /// configuration on each call, and they throw InvalidOperationException if the mode was never
    /// set.
    /// </summary>
    public string GetInstallationId()
    {
        return _serviceProvider.GetRequiredService<IConfigurationService>().Get(IsPerUser()).GetInstallationId();
    }

    public InstallationIdSource GetInstallationIdSource()
    {
        return _serviceProvider.GetRequiredService<IConfigurationService>().Get(IsPerUser()).GetInstallationIdSource();
    }

    public bool HasInstallationIdConflict()
    {
        return _serviceProvider.GetRequiredService<IConfigurationService>().Get(IsPerUser()).HasInstallationIdConflict();
    }

    public bool IsTelemetryEnabled()
    {
        return _serviceProvider.GetRequiredService<IConfigurationService>().Get(IsPerUser()).IsTelemetryEnabled();
    }

    public string GetTelemetryConnectionString()
    {
        return _serviceProvider.GetRequiredService<IConfigurationService>().Get(IsPerUser()).GetTelemetryConnectionString();
    }

    public string GetCulture()
    {
        return _serviceProvider.GetRequiredService<IConfigurationService>().Get(IsPerUser()).GetCulture();
    }

    public string GetUpdaterAppPath()
    {
        return _serviceProvider.GetRequiredService<IConfigurationService>().Get(IsPerUser()).GetUpdaterAppPath();
    }

    /// <summary>
    /// Unlike GetConnectedPlatformStatus, this checks only the configuration of the mode already
    /// chosen.
    /// </summary>
    public bool IsUsingConnectedPlatform()
    {
        return _serviceProvider.GetRequiredService<IConfigurationService>().Get(IsPerUser()).UsingConnectedPlatform;
    }

    /// <summary>
    /// Without polling, the cached value changes only through ProbeUpdateAvailableOrRunning.
    /// </summary>
    public Task<bool> IsUpdateAvailableOrRunning()
    {
        // Non-blocking: return cached value from background polling
        return Task.FromResult(_isUpdateAvailableOrRunning);
    }

    public Task<bool> ProbeUpdateAvailableOrRunning()
    {
        // Blocking: perform synchronous check
        var result = CheckUpdateReadyOrRunning();
        _isUpdateAvailableOrRunning = result; // Update cache
        return Task.FromResult(result);
    }

    /// <summary>
    /// Exit code 0 from start_update means success; any other code, a timeout or a launch failure
    /// gives false.
    /// </summary>
    public Task<bool> StartUpdate(CancellationToken cancellationToken)
    {
        return Task.FromResult(PerformStartUpdate());
    }

    public Task<string> GetUpdateChannel()
    {
        // An empty string covers every failure: launch error, non-zero exit, unreadable JSON or a
        // failed field.
        return Task.FromResult(QueryInfoSync(UpdaterInfoFlags.CurrentChannel).CurrentChannel ?? string.Empty);
    }

    // Only path-unsafe characters are rejected in the channel name.
    public Task<bool> SetUpdateChannel(string channelName)
    {
        // Example: "beta" passes and runs "set_channel -channel beta"; "a..b" matches the pattern
        // but fails the dot-dot check; "a b" fails the pattern. Rejected names return false
        // without starting a process.
        if (string.IsNullOrWhiteSpace(channelName) || !ValidChannelName.IsMatch(channelName) || channelName.Contains(".."))
        {
            return Task.FromResult(false);
        }
        var (code, _) = ExecuteControlCommand($"set_channel -channel {channelName}");
        // Only exit code 0 counts as success; a launcher that could not start or timed out gives a
        // null code and so false.
        return Task.FromResult(code == 0);
    }

    public Task<string> GetChannelsUri()
    {
        return Task.FromResult(QueryInfoSync(UpdaterInfoFlags.ChannelsUri).ChannelsUri ?? string.Empty);
    }

    public Task<bool> IsAutoUpdateDisabled()
    {
        return Task.FromResult(QueryInfoSync(UpdaterInfoFlags.AutoUpdateDisabled).AutoUpdateDisabled ?? false);
    }

    public Task<IReadOnlyList<string>> GetUpdateChannels()
    {
        var channels = QueryInfoSync(UpdaterInfoFlags.Channels).Channels
            ?? Array.Empty<string>();
        return Task.FromResult(channels);
    }

    // Stdout carries the available version.
    public Task<CheckForUpdateResult> CheckForUpdate()
    {
        // A null code means the launcher could not be started, threw, or hit the 60-second cap and
        // was killed.
        var (code, stdout) = ExecuteControlCommand("check_for_update", captureStdout: true, timeoutMs: NetworkCommandTimeoutMs);
        if (code == null)
        {
            return Task.FromResult(new CheckForUpdateResult { Outcome = CheckForUpdateOutcome.Unavailable });
        }

        // Exit codes map to outcomes; any code not listed, 1 included, becomes Error.
        var outcome = code.Value switch
        {
            0 => CheckForUpdateOutcome.UpdateAvailable,
            71 => CheckForUpdateOutcome.UpToDate,
            72 => CheckForUpdateOutcome.DisallowedByPolicy,
            65 => CheckForUpdateOutcome.NoPlatformInstalled,
            69 => CheckForUpdateOutcome.SignatureValidationFailed,
            2 => CheckForUpdateOutcome.ServiceNotRunning,
            _ => CheckForUpdateOutcome.Error
        };

        var version = stdout?.Trim();
        if (outcome == CheckForUpdateOutcome.UpdateAvailable && string.IsNullOrEmpty(version))
        {
            // An available update with no printable version would otherwise surface a null version
            // under an actionable status. Degrade to Error so callers fall back to the plain
            // "restart to apply" path.
            outcome = CheckForUpdateOutcome.Error;
        }

        // The version is reported only with UpdateAvailable; every other outcome carries null even
        // when stdout had text.
        return Task.FromResult(new CheckForUpdateResult
        {
            Outcome = outcome,
            AvailableVersion = outcome == CheckForUpdateOutcome.UpdateAvailable ? version : null
        });
    }

    public Task<TriggerUpdateOutcome> TriggerUpdate()
    {
        // Stdout is not captured: the exit code alone decides the outcome, and a null code reports
        // Unavailable.
        var (code, _) = ExecuteControlCommand("trigger_update", timeoutMs: NetworkCommandTimeoutMs);

        if (code == null)
        {
            return Task.FromResult(TriggerUpdateOutcome.Unavailable);
        }

        // Both 72 and 70 map to DisallowedByPolicy; unlisted codes become Error.
        var outcome = code.Value switch
        {
            0 => TriggerUpdateOutcome.Accepted,
            71 => TriggerUpdateOutcome.NothingToUpdate,
            72 => TriggerUpdateOutcome.DisallowedByPolicy,
            70 => TriggerUpdateOutcome.DisallowedByPolicy,
            34 => TriggerUpdateOutcome.InstallAlreadyInProgress,
            32 => TriggerUpdateOutcome.Busy,
            2 => TriggerUpdateOutcome.ServiceNotRunning,
            _ => TriggerUpdateOutcome.Error
        };

        return Task.FromResult(outcome);
    }

    public Task<PlatformStatusResult> GetPlatformStatus()
    {
        PlatformStatusResult UnknownStatus() => new PlatformStatusResult { Status = PlatformUpdateStatus.Unknown };

        // Uses the default 20-second timeout; a null code, a non-zero exit or blank stdout all
        // give Unknown.
        var (code, stdout) = ExecuteControlCommand("get_platform_status", captureStdout: true);
        if (code != 0 || string.IsNullOrWhiteSpace(stdout))
        {
            return Task.FromResult(UnknownStatus());
        }

        var payload = Deserialize<PlatformStatusPayload>(stdout);
        // A missing payload, or Ok false or absent, gives Unknown; only an explicit Ok true goes
        // on to mapping.
        if (payload?.Ok != true)
        {
            return Task.FromResult(UnknownStatus());
        }

        return Task.FromResult(new PlatformStatusResult
        {
            Status = ParseStatus(payload.Status),
            ErrorCode = payload.ErrorCode,
            ErrorText = payload.ErrorText,
            CurrentPlatformVersion = payload.CurrentPlatformVersion,
            TargetPlatformVersion = payload.TargetPlatformVersion
        });
    }

    public Task<InstalledProductsResult> GetInstalledProducts()
    {
        InstalledProductsResult UnknownResult() => new InstalledProductsResult { CacheState = ProductsCacheState.Unknown };

        var (code, stdout) = ExecuteControlCommand("get_installed_products", captureStdout: true);
        if (code != 0 || string.IsNullOrWhiteSpace(stdout))
        {
            return Task.FromResult(UnknownResult());
        }

        var payload = Deserialize<InstalledProductsPayload>(stdout);
        // No Ok flag is checked for this payload; any object that deserializes is used.
        if (payload == null)
        {
            return Task.FromResult(UnknownResult());
        }

        // Null product entries are dropped and a missing list becomes an empty array; the cache
        // state goes through ParseCacheState's exact lower-case match.
        return Task.FromResult(new InstalledProductsResult
        {
            PlatformVersion = payload.PlatformVersion?.Trim(),
            CacheState = ParseCacheState(payload.ProductsCacheState),
            Products = payload.Products?
                .Where(p => p != null)
                .Select(p => new InstalledProduct { Name = p.Name, Version = p.Version })
                .ToArray() ?? []
        });
    }

    public Task<string> GetMaxAllowedVersion()
    {
        // null on failure; empty text after a successful exit stays empty.
        var (code, maxAllowed) = ExecuteControlCommand("get_max_allowed_version", captureStdout: true);
        // Example: exit 0 with stdout " 1.2.3 \n" returns "1.2.3"; exit 0 with no stdout returns
        // empty; any other result returns null.
        return Task.FromResult(code == 0 ? maxAllowed?.Trim() ?? string.Empty : null!);
    }

    /// <summary>
    /// Checks per-user first, so a setup with both reports per-user. It reads both modes and works
    /// before the instance mode is set, which the constructor relies on.
    /// </summary>
    public ConnectedPlatformStatus GetConnectedPlatformStatus()
    {
        var configurationService = _serviceProvider.GetRequiredService<IConfigurationService>();
        if (configurationService.Get(isPerUser: true).UsingConnectedPlatform)
        {
            return ConnectedPlatformStatus.UsingConnectedPerUser;
        }

        if (configurationService.Get(isPerUser: false).UsingConnectedPlatform)
        {
            return ConnectedPlatformStatus.UsingConnectedPerMachine;
        }

        return ConnectedPlatformStatus.NotUsingConnectedPlatform;
    }

    public Task<UpdaterState> QueryInfo(UpdaterInfoFlags flags = UpdaterInfoFlags.All)
    {
        return Task.FromResult(QueryInfoSync(flags));
    }

    public KickstartResult KickstartConnectedUserHost()
    {
        // The kickstart service gets the status read from both configurations, not the instance
        // mode.
        return _serviceProvider.GetRequiredService<IKickstartService>().KickstartConnectedUserHost(GetConnectedPlatformStatus());
    }

    public bool IsPerUser()
    {
        // Throws instead of defaulting, so no call can silently read the wrong mode's
        // configuration.
        if (_isPerUser == null)
        {
            throw new InvalidOperationException("Updater Service per-user/per-machine mode not initialized");
        }

        return _isPerUser.Value;
    }

    internal void SetPerUser(bool isPerUser)
    {
        _isPerUser = isPerUser;
    }

    internal UiPath.Connected.MiniDi.ServiceProvider GetServiceProvider()
    {
        return _serviceProvider;
    }

    /// <summary>
    /// The public factories either fix the mode or, with no arguments, let the constructor detect
    /// it; only the two-argument overload turns on polling.
    /// </summary>
    public static IUpdaterService Create(bool isPerUser)
    {
        return Create(isPerUser, null);
    }

    public static IUpdaterService Create(bool isPerUser, bool pollForUpdates)
    {
        return Create(isPerUser, null, pollForUpdates);
    }

    public static IUpdaterService Create()
    {
        return Create(null, null);
    }

    internal static IUpdaterService Create(
                    bool? isPerUser,
                    UiPath.Connected.MiniDi.ServiceCollection? injectedServices,
                    bool pollForUpdates = false)
    {
        // Default services are registered first and injectedServices merged afterwards, so callers
        // can add their own registrations before the container is built.
        var collection = new UiPath.Connected.MiniDi.ServiceCollection();
        collection.AddSingleton<IFileSystemAbstraction, FileSystemAbstraction>();
        collection.AddSingleton<IConfigurationService, ConfigurationService>();
        collection.AddSingleton<IKickstartService, KickstartService>();

        //
        // Production implementations (default)
        //
        collection.AddSingleton<IProcessStarter, ProcessStarter>();

        // The constructor resolves IPollService under the same flag, so the two must stay in step.
        if (pollForUpdates)
        {
            collection.AddSingleton<IPollService, PollService>();
        }

        collection.MergeCollection(injectedServices);

        var serviceProvider = collection.Build();

        return new UpdaterService(isPerUser, pollForUpdates, serviceProvider);
    }

    private bool CheckUpdateReadyOrRunning()
    {
        // Exit code 68 alone means ready or running; any other code or a failure counts as false.
        return ExecuteControlCommand("update_ready_or_running").Item1 == 68;
    }

    private bool PerformStartUpdate()
    {
        return ExecuteControlCommand("start_update").Item1 == 0;
    }

    /// <summary>
    /// Timeout-bounded, and it NEVER throws: a missing launcher, a blocked process start or an
    /// exception all come back as (null, null) so callers need no outer catches. A command still
    /// running at the cap is killed.
    /// </summary>
    private (int?, string?) ExecuteControlCommand(string arguments, bool captureStdout = false, int timeoutMs = ExecuteCommandTimeoutMs)
    {
        // Every exception from the unguarded call, including the InvalidOperationException for an
        // unset mode, ends here as (null, null).
        try
        {
            return ExecuteControlCommandUnguarded(arguments, captureStdout, timeoutMs);
        }
        catch (Exception ex)
        {
            // Uniform degraded response across the board: one attribution line, then the caller
            // sees "no result" exactly like a missing launcher.
            Trace.TraceWarning($"Zeus.App command '{arguments}' failed: {ex.Message}");
            return (null, null);
        }
    }

    private (int?, string?) ExecuteControlCommandUnguarded(string arguments, bool captureStdout, int timeoutMs)
    {
        var processStarter = _serviceProvider.GetRequiredService<IProcessStarter>();

        // Both the launcher path and the -perUser switch come from the instance mode.
        var updaterAppPath = _serviceProvider.GetRequiredService<IConfigurationService>().Get(IsPerUser()).GetUpdaterAppPath();

        if (IsPerUser())
        {
            // Example: "check_for_update" in per-user mode runs as "check_for_update -perUser".
            arguments += " -perUser";
        }

        var startInfo = new ProcessStartInfo
        {
            FileName = updaterAppPath,
            Arguments = arguments
        };

        // Redirecting stdout requires UseShellExecute false; commands that need only the exit code
        // keep the default start settings.
        if (captureStdout)
        {
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.CreateNoWindow = true;
        }

        using (var processInfo = processStarter.Start(startInfo))
        {
            // A null from the starter means no process was started, and it is reported like any
            // other failure.
            if (processInfo == null)
            {
                return (null, null);
            }

            // On timeout the process is killed and no exit code is read, so callers see the same
            // (null, null) as a launch failure.
            if (!processInfo.WaitForExit(timeoutMs))
            {
                Trace.TraceWarning($"Zeus.App command '{arguments}' did not complete within {timeoutMs}ms; killing.");
                processInfo.Kill();
                return (null, null);
            }

            // Stdout is returned only when it was redirected; otherwise the second value is null.
            return (processInfo.ExitCode, captureStdout ? processInfo.StandardOutput : null);
        }
    }

    private UpdaterState QueryInfoSync(UpdaterInfoFlags flags)
    {
        // A None mask needs no launcher call and returns an all-null state.
        if (flags == UpdaterInfoFlags.None)
        {
            return new UpdaterState();
        }

        // One invocation, projection by mask; the reply is JSON.
        var envelopeText = $"query_info -flags {(int)flags}";
        // The combined mask goes out as its integer value in one query_info call, whose JSON
        // answers every requested field.
        var (queryCode, queryJson) = ExecuteControlCommand(envelopeText, captureStdout: true);
        // A failed call, a non-zero exit or a blank reply gives an all-null state rather than an
        // error.
        if (queryCode == null || queryCode != 0 || string.IsNullOrWhiteSpace(queryJson))
        {
            return new UpdaterState();
        }

        UpdaterQueryResult envelope;
        // The catch is here because DeserializeQueryResult, unlike Deserialize, does not catch
        // parse errors itself.
        try
        {
            envelope = DeserializeQueryResult(queryJson)!;
        }
        catch (Exception ex)
        {
            Trace.TraceWarning($"Failed to deserialize query response for flags={flags}: {ex.Message}");
            return new UpdaterState();
        }

        // A reply that does not read as an UpdaterQueryResult also degrades to an empty state.
        return envelope != null ? ProjectState(envelope) : new UpdaterState();
    }

    private static UpdaterQueryResult? DeserializeQueryResult(string json)
    {
        var serializer = new DataContractJsonSerializer(typeof(UpdaterQueryResult));
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(json));
        return serializer.ReadObject(stream) as UpdaterQueryResult;
    }

    /// <summary>Wire → enum. Case-insensitive; anything unrecognized is
    /// <see cref="PlatformUpdateStatus.Unknown"/>, never an exception.</summary>
    private static PlatformUpdateStatus ParseStatus(string? wire)
    {
        // TryParse must succeed, the value must be a named member, and its name must equal the
        // trimmed input. Numeric text such as "1" parses but fails the name check, "999" fails
        // IsDefined, and null fails TryParse, so each becomes Unknown.
        if (!Enum.TryParse(wire, ignoreCase: true, out PlatformUpdateStatus status)
            || !Enum.IsDefined(typeof(PlatformUpdateStatus), status)
            || !status.ToString().Equals(wire?.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return PlatformUpdateStatus.Unknown;
        }

        return status;
    }

    /// <summary>
    /// Only exact, case-sensitive matches count; "OK" or null become Unknown.
    /// </summary>
    private static ProductsCacheState ParseCacheState(string? wire) => wire switch
    {
        "ok" => ProductsCacheState.Ok,
        "missing" => ProductsCacheState.Missing,
        "unreadable" => ProductsCacheState.Unreadable,
        _ => ProductsCacheState.Unknown
    };

    /// <summary>Parse a wire payload; null on empty, whitespace or malformed JSON instead of
    /// throwing.</summary>
    private static T? Deserialize<T>(string json) where T : class
    {
        try
        {
            var serializer = new DataContractJsonSerializer(typeof(T));
            using var stream = new MemoryStream(Encoding.UTF8.GetBytes(json));
            return serializer.ReadObject(stream) as T;
        }
        catch (System.Exception ex)
        {
            // Logs the type name and message, then returns null so callers map it to their Unknown
            // result.
            Trace.TraceWarning($"Failed to deserialize {typeof(T).Name}: {ex.Message}");
            return null;
        }
    }

    /// <summary>Project the envelope: absent or failed per-field results degrade to
    /// null.</summary>
    private static UpdaterState ProjectState(UpdaterQueryResult envelope) => new UpdaterState
    {
        CurrentChannel = ValueOrNull(envelope.CurrentChannel),
        ChannelsUri = ValueOrNull(envelope.ChannelsUri),
        Channels = envelope.Channels?.Ok == true ? SplitChannels(envelope.Channels.Value!) : null,
        UpdateReadyOrRunning = ParseBool(envelope.UpdateReadyOrRunning),
        AutoUpdateDisabled = ParseBool(envelope.AutoUpdateDisabled),
        ChannelChangeAllowed = ParseBool(envelope.ChannelChangeAllowed)
    };

    /// <summary>null for an absent or failed result.</summary>
    private static string? ValueOrNull(QueryFieldResult? f) => f?.Ok == true ? f.Value?.Trim() : null;

    /// <summary>Parse of the wire's "True"/"False" tokens; null for an absent, failed or
    /// malformed answer.</summary>
    private static bool? ParseBool(QueryFieldResult? f) =>
        f?.Ok == true && !string.IsNullOrWhiteSpace(f.Value) && bool.TryParse(f.Value, out var b) ? b : (bool?)null;

    /// <summary>
    /// Example: "stable\r\nbeta\n" splits on both characters into stable, empty, beta, empty;
    /// trimming and dropping empty pieces leaves stable and beta. Blank input gives an empty list,
    /// not null.
    /// </summary>
    private static IReadOnlyList<string> SplitChannels(string joined) => string.IsNullOrWhiteSpace(joined)
        ? []
        : joined.Split(['\n', '\r'])
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .ToArray();

    public void Dispose()
    {
        // Unhooking the handler stops later ticks from updating the cache; the service provider is
        // disposed afterwards.
        if (_pollService is not null)
        {
            _pollService.Tick -= PollingService_Tick;
            _pollService = null;
        }

        _serviceProvider?.Dispose();
    }
}
