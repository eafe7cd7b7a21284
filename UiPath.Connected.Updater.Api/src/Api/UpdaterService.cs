/*
 * Exposes the updater as a library API: each query or command runs the updater console executable
 * once with a verb and reads its exit code and, when asked, its standard output. Configuration
 * values come straight from the configuration service for the resolved per-user or per-machine
 * scope. ExecuteControlCommand is the single path to the console: it appends -perUser when needed,
 * enforces a deadline, and turns every failure into a null exit code. Public methods then map exit
 * codes and JSON payloads to typed results, falling back to Unknown, Error, null or empty on
 * failure. An optional poll service refreshes a cached update-ready flag on each tick.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using UiPath.Connected.MiniDi;
using UiPath.Connected.Updater.Api.Config;
using UiPath.Connected.Updater.Api.FileSystem;
using UiPath.Connected.Updater.Api.Processes;
using SharedUpdaterInfoFlags = UiPath.Connected.Updater.Shared.UpdaterInfoFlags;

namespace UiPath.Connected.Updater.Api
{
    /// <summary>
    /// Mode is chosen at construction, either given or taken from the connected-platform
    /// configuration. If it stays unresolved, every config read throws and every console command
    /// returns no exit code.
    /// </summary>
    public sealed class UpdaterService : IUpdaterService, IDisposable, IInstallationIdDiagnostics, IInstallationIdProvisioning
    {
        // Allowlist for operator-supplied channel names, which are passed on the console's command
        // line; '..' is rejected separately.
        private static readonly Regex ValidChannelName = new Regex(@"\A[A-Za-z0-9._-]{1,128}\z", RegexOptions.Compiled);

        // ExecuteCommandTimeoutMs covers the fast control commands and read-only queries.
        // NetworkCommandTimeoutMs is the longer ceiling for the operations that reach the network
        // (channel changes with a channels URL, channel details, check_for_update, trigger_update).
        private const int ExecuteCommandTimeoutMs = 20000;
        private const int NetworkCommandTimeoutMs = 60000;

        /// <summary>
        /// Built once by Create and owned by this instance; Dispose disposes it.
        /// </summary>
        private readonly ServiceProvider _serviceProvider;
        /// <summary>
        /// Null until SetPerUser runs; IsPerUser throws while it is null.
        /// </summary>
        private bool? _isPerUser = null;

        /// <summary>
        /// Set only when polling was requested and the mode resolved; Dispose clears it after
        /// unsubscribing.
        /// </summary>
        private IPollService _pollService;

        /// <summary>
        /// Written by the tick handler and by ProbeUpdateAvailableOrRunning, read by
        /// IsUpdateAvailableOrRunning; volatile so a read sees the latest write.
        /// </summary>
        private volatile bool _isUpdateAvailableOrRunning;

        private UpdaterService(bool? isPerUser, bool pollForUpdates, ServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
            // With no explicit mode, the configuration decides: a non-zero status selects per-user
            // only for UsingConnectedPerUser, otherwise per-machine.
            if (!isPerUser.HasValue)
            {
                var scope = GetConnectedPlatformStatus();
                if (scope != 0)
                {
                    isPerUser = scope == ConnectedPlatformStatus.UsingConnectedPerUser;
                }
            }

            // Polling is wired only once a mode exists, because each tick runs a console command
            // that needs IsPerUser.
            if (isPerUser.HasValue)
            {
                SetPerUser(isPerUser.Value);

                if (pollForUpdates)
                {
                    // GetRequiredService works here because Create registers IPollService whenever
                    // pollForUpdates is true.
                    _pollService = _serviceProvider.GetRequiredService<IPollService>();
                    _pollService.Tick += PollingService_Tick;                    
                }
            }
        }

        private void PollingService_Tick(object sender, EventArgs e)
        {
            // Each tick launches the console once and overwrites the cached flag; a failed run
            // caches false.
            _isUpdateAvailableOrRunning = CheckUpdateReadyOrRunning();
        }

        public void WriteSettings(string InstallationId, UpdaterApi updaterApiConfig)
        {
            _serviceProvider.GetRequiredService<IConfigurationService>()
                .Set(IsPerUser(), updaterApiConfig, new LegacyInstallationId{ InstallationId = InstallationId });
        }

        public void RemoveSettings()
        {
            _serviceProvider.GetRequiredService<IConfigurationService>().Remove(IsPerUser());
        }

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

        public InstallationIdSource EnsureInstallationId()
        {
            // Provisioning needs the concrete ConfigurationService; any other registered
            // implementation yields NotResolved without touching configuration.
            return _serviceProvider.GetRequiredService<IConfigurationService>() is ConfigurationService configurationService
                ? configurationService.EnsureInstallationId(IsPerUser()).Source
                : InstallationIdSource.NotResolved;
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

        public bool IsUsingConnectedPlatform()
        {
            return _serviceProvider.GetRequiredService<IConfigurationService>().Get(IsPerUser()).UsingConnectedPlatform;
        }

        public Task<bool> IsUpdateAvailableOrRunning()
        {
            // Returns the cached flag without launching a process, so it stays false until the
            // first tick or probe.
            return Task.FromResult(_isUpdateAvailableOrRunning);
        }

        public Task<bool> ProbeUpdateAvailableOrRunning()
        {
            // Runs the console now and refreshes the cache, so later IsUpdateAvailableOrRunning
            // calls see this answer.
            var result = CheckUpdateReadyOrRunning();
            _isUpdateAvailableOrRunning = result;
            return Task.FromResult(result);
        }

        public Task<bool> StartUpdate(CancellationToken c)
        {
            return Task.FromResult(PerformStartUpdate());
        }

        public Task<string> GetUpdateChannel()
        {
            var state = QueryInfoSync(SharedUpdaterInfoFlags.CurrentChannel);
            // An unanswerable query yields an empty string, not null.
            return Task.FromResult(state.CurrentChannel ?? string.Empty);
        }

        /// <summary>
        /// Accepts 1 to 128 characters from letters, digits, '.', '_' and '-', with no "..".
        /// Example: "beta-1.2" passes; "../x", "a b" and "" fail.
        /// </summary>
        private static bool IsValidChannelName(string channelName) =>
            !string.IsNullOrWhiteSpace(channelName) && ValidChannelName.IsMatch(channelName) && !channelName.Contains("..");

        public Task<bool> SetUpdateChannel(string channelName)
        {
            // Invalid names are refused before any process starts.
            if (!IsValidChannelName(channelName))
            {
                return Task.FromResult(false);
            }

            // A null exit code (no start, timeout or exception) counts as failure, like any
            // non-zero code.
            var code = ExecuteControlCommand($"set_channel -channel {channelName}").ExitCode;
            return Task.FromResult(code.HasValue && code.Value == 0);
        }

        public Task<bool> SetUpdateChannel(string channelName, string channelsUrl)
        {
            if (!IsValidChannelName(channelName) || !Shared.ChannelFeedRules.IsWellFormedChannelsUrl(channelsUrl))
            {
                return Task.FromResult(false);
            }

            // The channels URL makes this a network operation, hence the 60000 ms ceiling instead
            // of 20000 ms.
            var code = ExecuteControlCommand($"set_channel -channel {channelName} -channelsUrl {channelsUrl}", timeoutMs: NetworkCommandTimeoutMs).ExitCode;
            return Task.FromResult(code.HasValue && code.Value == 0);
        }

        public Task<ChannelDetails> GetChannelDetails(string channelName, string channelsUrl)
        {
            if (!IsValidChannelName(channelName) || !Shared.ChannelFeedRules.IsWellFormedChannelsUrl(channelsUrl))
            {
                return Task.FromResult<ChannelDetails>(null);
            }

            // Both inputs were validated above before being placed on the command line.
            var (code, json) = ExecuteControlCommand($"describe_channel -channel {channelName} -channelsUrl {channelsUrl}", captureStdout: true, timeoutMs: NetworkCommandTimeoutMs);
            if (!code.HasValue || code.Value != 0 || string.IsNullOrWhiteSpace(json))
            {
                return Task.FromResult<ChannelDetails>(null);
            }

            var payload = Deserialize<Shared.ChannelDetailsPayload>(json);
            // A null payload, Ok not true, or a blank version all give null, as a failed run does.
            if (payload?.Ok != true || string.IsNullOrWhiteSpace(payload.PlatformVersion))
            {
                return Task.FromResult<ChannelDetails>(null);
            }

            // Products with null entries or blank names are dropped; a missing list becomes an
            // empty array.
            var details = new ChannelDetails
            {
                PlatformVersion = payload.PlatformVersion.Trim(),
                DateAdded = payload.DateAdded,
                Products = payload.Products?
                    .Where(p => p != null && !string.IsNullOrWhiteSpace(p.Name))
                    .Select(p => new InstalledProduct { Name = p.Name, Version = p.Version })
                    .ToArray() ?? Array.Empty<InstalledProduct>(),
            };
            return Task.FromResult(details);
        }

        public Task<string> GetChannelsUri()
        {
            var state = QueryInfoSync(SharedUpdaterInfoFlags.ChannelsUri);
            return Task.FromResult(state.ChannelsUri ?? string.Empty);
        }

        public Task<bool> IsAutoUpdateDisabled()
        {
            var state = QueryInfoSync(SharedUpdaterInfoFlags.AutoUpdateDisabled);
            // Only an answered true counts; unanswered reads as enabled.
            return Task.FromResult(state.AutoUpdateDisabled == true);
        }

        public Task<bool> SetAutoUpdateDisabled(bool disabled)
        {
            var code = ExecuteControlCommand($"set_auto_update_disabled -value {(disabled ? "true" : "false")}").ExitCode;
            // Comparing the nullable code with 0 is false when no code came back.
            return Task.FromResult(code == 0);
        }

        public Task<IReadOnlyList<string>> GetUpdateChannels()
        {
            var state = QueryInfoSync(SharedUpdaterInfoFlags.Channels);
            // Failure yields an empty list, indistinguishable here from a channel-less answer.
            return Task.FromResult(state.Channels ?? Array.Empty<string>());
        }

        public Task<CheckForUpdateResult> CheckForUpdate()
        {
            // Network-bound: uses the longer timeout; on success the console prints the available version.
            var (code, stdout) = ExecuteControlCommand("check_for_update", captureStdout: true, timeoutMs: NetworkCommandTimeoutMs);
            // No exit code means the console could not be run or finished, which is reported as
            // Unavailable rather than Error.
            if (!code.HasValue)
            {
                return Task.FromResult(new CheckForUpdateResult { Outcome = CheckForUpdateOutcome.Unavailable });
            }

            // Exit code 0 means an update is available; the listed status codes map one-to-one and
            // anything else is Error.
            var outcome = code.Value switch
            {
                0 => CheckForUpdateOutcome.UpdateAvailable,
                (int)Shared.ExitCodes.STATUS_UP_TO_DATE => CheckForUpdateOutcome.UpToDate,
                (int)Shared.ExitCodes.STATUS_UPDATE_DISALLOWED_BY_POLICY => CheckForUpdateOutcome.DisallowedByPolicy,
                (int)Shared.ExitCodes.STATUS_NO_PLATFORM_INSTALLED => CheckForUpdateOutcome.NoPlatformInstalled,
                (int)Shared.ExitCodes.STATUS_SIGNATURE_VALIDATION_FAILED => CheckForUpdateOutcome.SignatureValidationFailed,
                (int)Shared.ExitCodes.ERROR_WINDOWS_SERVICE_NOT_RUNNING => CheckForUpdateOutcome.ServiceNotRunning,
                _ => CheckForUpdateOutcome.Error,
            };

            var version = stdout?.Trim();
            // Exit 0 without a printed version is treated as Error, so UpdateAvailable always
            // carries a version.
            if (outcome == CheckForUpdateOutcome.UpdateAvailable && string.IsNullOrEmpty(version))
            {
                outcome = CheckForUpdateOutcome.Error;
            }

            return Task.FromResult(new CheckForUpdateResult
            {
                Outcome = outcome,
                AvailableVersion = outcome == CheckForUpdateOutcome.UpdateAvailable ? version : null,
            });
        }

        public Task<TriggerUpdateOutcome> TriggerUpdate()
        {
            // Network-bound: uses the longer timeout.
            var code = ExecuteControlCommand("trigger_update", timeoutMs: NetworkCommandTimeoutMs).ExitCode;
            if (!code.HasValue)
            {
                return Task.FromResult(TriggerUpdateOutcome.Unavailable);
            }

            // Both the policy block and the auto-update-disabled status map to DisallowedByPolicy;
            // a busy engine installing is kept apart from plain Busy.
            var outcome = code.Value switch
            {
                0 => TriggerUpdateOutcome.Accepted,
                (int)Shared.ExitCodes.STATUS_UP_TO_DATE => TriggerUpdateOutcome.NothingToUpdate,
                (int)Shared.ExitCodes.STATUS_UPDATE_DISALLOWED_BY_POLICY => TriggerUpdateOutcome.DisallowedByPolicy,
                (int)Shared.ExitCodes.STATUS_AUTO_UPDATE_DISABLED => TriggerUpdateOutcome.DisallowedByPolicy,
                (int)Shared.ExitCodes.ENGINE_BUSY_INSTALL => TriggerUpdateOutcome.InstallAlreadyInProgress,
                (int)Shared.ExitCodes.ENGINE_BUSY => TriggerUpdateOutcome.Busy,
                (int)Shared.ExitCodes.ERROR_WINDOWS_SERVICE_NOT_RUNNING => TriggerUpdateOutcome.ServiceNotRunning,
                _ => TriggerUpdateOutcome.Error,
            };
            return Task.FromResult(outcome);
        }

        public Task<PlatformStatusResult> GetPlatformStatus()
        {
            // Shared fallback for every failure path below.
            PlatformStatusResult UnknownStatus() => new PlatformStatusResult { Status = Shared.PlatformUpdateStatus.Unknown };

            var (code, json) = ExecuteControlCommand("get_platform_status", captureStdout: true);
            if (!code.HasValue || code.Value != 0 || string.IsNullOrWhiteSpace(json))
            {
                return Task.FromResult(UnknownStatus());
            }

            var payload = Deserialize<Shared.PlatformStatusPayload>(json);
            // Also covers a null payload from failed deserialisation.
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
                TargetPlatformVersion = payload.TargetPlatformVersion,
            });
        }

        public Task<InstalledProductsResult> GetInstalledProducts()
        {
            var (code, json) = ExecuteControlCommand("get_installed_products", captureStdout: true);
            if (!code.HasValue || code.Value != 0 || string.IsNullOrWhiteSpace(json))
            {
                // Unknown, not Missing, so a failed run never looks like a confirmed-empty cache.
                return Task.FromResult(new InstalledProductsResult { CacheState = ProductsCacheState.Unknown });
            }

            var payload = Deserialize<Shared.InstalledProductsPayload>(json);
            if (payload == null)
            {
                return Task.FromResult(new InstalledProductsResult { CacheState = ProductsCacheState.Unknown });
            }

            var result = new InstalledProductsResult
            {
                PlatformVersion = payload.PlatformVersion?.Trim(),
                CacheState = ParseCacheState(payload.ProductsCacheState),
                Products = payload.Products?
                    .Where(p => p != null)
                    .Select(p => new InstalledProduct { Name = p.Name, Version = p.Version })
                    .ToArray() ?? Array.Empty<InstalledProduct>(),
            };
            return Task.FromResult(result);
        }

        public Task<string> GetMaxAllowedVersion()
        {
            var (code, stdout) = ExecuteControlCommand("get_max_allowed_version", captureStdout: true);
            // Exit 0 gives the trimmed output, or empty if none; any other outcome gives null, so
            // failure differs from an empty answer.
            return Task.FromResult(code == 0 ? stdout?.Trim() ?? string.Empty : null);
        }

        public ConnectedPlatformStatus GetConnectedPlatformStatus()
        {
            var configurationService = _serviceProvider.GetRequiredService<IConfigurationService>();
            // Per-user is checked first, so when both scopes use the connected platform, per-user
            // wins.
            if (configurationService.Get(true).UsingConnectedPlatform)
            {
                return ConnectedPlatformStatus.UsingConnectedPerUser;
            }

            if (configurationService.Get(false).UsingConnectedPlatform)
            {
                return ConnectedPlatformStatus.UsingConnectedPerMachine;
            }

            return ConnectedPlatformStatus.NotUsingConnectedPlatform;
        }

        public Task<UpdaterState> QueryInfo(SharedUpdaterInfoFlags flags = SharedUpdaterInfoFlags.All)
        {
            return Task.FromResult(QueryInfoSync(flags));
        }

        public KickstartResult KickstartConnectedUserHost()
        {
            // Passes the status freshly read from configuration, not the mode fixed at
            // construction.
            return _serviceProvider.GetRequiredService<IKickstartService>()
                .KickstartConnectedUserHost(GetConnectedPlatformStatus());
        }


        public bool IsPerUser()
        {
            if (!_isPerUser.HasValue)
            {
                throw new InvalidOperationException("Updater Service per-user/per-machine mode not initialized");
            }
            return _isPerUser.Value;
        }

        internal void SetPerUser(bool isPerUser)
        {
            _isPerUser = isPerUser;
        }

        internal ServiceProvider GetServiceProvider()
        {
            return _serviceProvider;
        }

        /// <summary>
        /// Public overloads all funnel into the internal Create with no injected services.
        /// </summary>
        public static IUpdaterService Create(bool isPerUser)
        {
            return Create(isPerUser, null, false);
        }

        public static IUpdaterService Create(bool isPerUser, bool pollForUpdates)
        {
            return Create(isPerUser, null, pollForUpdates);
        }

        public static IUpdaterService Create()
        {
            return Create(null, null, false);
        }

        internal static IUpdaterService Create(bool? isPerUser, ServiceCollection injectedServices, bool pollForUpdates = false)
        {
            // Defaults are registered first and injected services merged after them; the provider
            // is built once and fixed for the instance's lifetime.
            var serviceCollection = new ServiceCollection();
            serviceCollection
                .AddSingleton<IFileSystemAbstraction, FileSystemAbstraction>()
                .AddSingleton<IConfigurationService, ConfigurationService>()
                .AddSingleton<IKickstartService, KickstartService>()
                .AddSingleton<IProcessStarter, ProcessStarter>();

            if (pollForUpdates)
            {
                // Registered only when polling, matching the constructor's lookup under the same
                // flag.
                serviceCollection.AddSingleton<IPollService, PollService>();
            }

            serviceCollection.MergeCollection(injectedServices);

            var serviceProvider = serviceCollection.Build();
            return new UpdaterService(isPerUser, pollForUpdates, serviceProvider);

        }

        private bool CheckUpdateReadyOrRunning()
        {
            // Uses the short default timeout and no output capture.
            var code = ExecuteControlCommand("update_ready_or_running").ExitCode;
            // Only STATUS_UPDATE_READY_OR_RUNNING means ready or running. Any other code, or no code, reads as
            // false.
            return code.HasValue && code.Value == (int)Shared.ExitCodes.STATUS_UPDATE_READY_OR_RUNNING;
        }

        private bool PerformStartUpdate()
        {
            var code = ExecuteControlCommand("start_update").ExitCode;
            return code.HasValue && code.Value == 0;
        }

        /// <summary>
        /// Three outcomes reach callers: a real exit code, or (null, null) for no process, timeout
        /// or any thrown exception.
        /// </summary>
        private (int? ExitCode, string Stdout) ExecuteControlCommand(string arguments, bool captureStdout = false, int timeoutMs = ExecuteCommandTimeoutMs)
        {
            // A console-binary/process fault never propagates to the caller; a Trace line is the
            // only breadcrumb.
            try
            {
                return ExecuteControlCommandUnguarded(arguments, captureStdout, timeoutMs);
            }
            catch (Exception ex)
            {
                // The message includes the arguments, and -perUser when it was already appended.
                System.Diagnostics.Trace.TraceWarning($"Zeus.App command '{arguments}' failed: {ex.Message}");
                return (null, null);
            }
        }

        private (int? ExitCode, string Stdout) ExecuteControlCommandUnguarded(string arguments, bool captureStdout, int timeoutMs)
        {
            var processStarter = _serviceProvider.GetRequiredService<IProcessStarter>();
            // IsPerUser throws when the mode is unresolved; the guarded wrapper turns that into a
            // null exit code.
            var appPath = _serviceProvider.GetRequiredService<IConfigurationService>().Get(IsPerUser()).GetUpdaterAppPath();
            if (IsPerUser())
            {
                // Appended after the verb's own arguments, so every command targets the per-user
                // installation when that mode is set.
                arguments += " -perUser";
            }

            // Every Zeus.App invocation gets a deadline. Callers that need process stdout opt into
            // redirected capture; ordinary control commands keep the default start arguments.
            var si = new ProcessStartInfo { FileName = appPath, Arguments = arguments };
            // Redirecting standard output requires UseShellExecute to be false in .NET; no window
            // is shown for these captured runs.
            if (captureStdout)
            {
                si.UseShellExecute = false;
                si.RedirectStandardOutput = true;
                si.CreateNoWindow = true;
            }
            using var p = processStarter.Start(si);
            // A starter that returns no process is reported like a failed run.
            if (p == null)
            {
                return (null, null);
            }

            // The wait is bounded by timeoutMs, for example 60000 ms for network verbs; on expiry
            // the process is killed and no exit code is returned.
            if (!p.WaitForExit(timeoutMs))
            {
                System.Diagnostics.Trace.TraceWarning($"Zeus.App command '{arguments}' did not complete within {timeoutMs}ms; killing.");
                p.Kill();
                return (null, null);
            }
            // Output is returned only when it was captured.
            return (p.ExitCode, captureStdout ? p.StandardOutput : null);
        }

        /// <summary>
        /// Synchronous query of the requested fields: exit code + deserialised per-field outcomes
        /// map to a partial state. A timeout, crash, failure exit code, or unreadable JSON yields
        /// an empty state.
        /// </summary>
        private UpdaterState QueryInfoSync(SharedUpdaterInfoFlags flags)
        {
            // Asking for no fields returns an all-null state without launching the console.
            if (flags == SharedUpdaterInfoFlags.None)
            {
                return new UpdaterState();
            }

            // Flags are sent as their combined integer value, so several fields can be requested
            // in one run.
            var args = $"query_info -flags {(int)flags}";
            var (code, stdout) = ExecuteControlCommand(args, captureStdout: true);
            if (!code.HasValue || code.Value != 0 || string.IsNullOrWhiteSpace(stdout))
            {
                return new UpdaterState();
            }

            Shared.UpdaterQueryResult envelope;
            try
            {
                // This helper lets exceptions escape, unlike Deserialize<T>, so they are caught
                // here.
                envelope = DeserializeQueryResult(stdout);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceWarning($"Failed to deserialize query response for flags={flags}: {ex.Message}");
                return new UpdaterState();
            }

            // A payload of the wrong type gives null and therefore an empty state.
            return envelope != null ? ProjectState(envelope) : new UpdaterState();
        }

        private static Shared.UpdaterQueryResult DeserializeQueryResult(string json)
        {
            // The console output is encoded to UTF-8 bytes for the serializer.
            var serializer = new DataContractJsonSerializer(typeof(Shared.UpdaterQueryResult));
            using var stream = new MemoryStream(Encoding.UTF8.GetBytes(json));
            return serializer.ReadObject(stream) as Shared.UpdaterQueryResult;
        }

        private static Shared.PlatformUpdateStatus ParseStatus(string wire)
        {
            // TryParse alone is not an allowlist: Enum.TryParse binds numeric strings straight to
            // values. Accept only the exact symbolic name, case-insensitively.
            if (!Enum.TryParse(wire, ignoreCase: true, out Shared.PlatformUpdateStatus status)
                || !Enum.IsDefined(typeof(Shared.PlatformUpdateStatus), status)
                || !status.ToString().Equals(wire?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return Shared.PlatformUpdateStatus.Unknown;
            }

            return status;
        }

        private static ProductsCacheState ParseCacheState(string wire)
        {
            // Unrecognised states map to Unknown, never Missing, which would read as a
            // confirmed-empty cache.
            return wire switch
            {
                "ok" => ProductsCacheState.Ok,
                "missing" => ProductsCacheState.Missing,
                "unreadable" => ProductsCacheState.Unreadable,
                _ => ProductsCacheState.Unknown,
            };
        }

        /// <summary>
        /// Returns null on any parse error or type mismatch and logs a trace warning, so callers
        /// only check for null.
        /// </summary>
        private static T Deserialize<T>(string json) where T : class
        {
            try
            {
                var serializer = new DataContractJsonSerializer(typeof(T));
                using var stream = new MemoryStream(Encoding.UTF8.GetBytes(json));
                return serializer.ReadObject(stream) as T;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceWarning($"Failed to deserialize {typeof(T).Name}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Each field is projected independently; one failed field leaves only that property null.
        /// </summary>
        private static UpdaterState ProjectState(Shared.UpdaterQueryResult envelope)
        {
            return new UpdaterState
            {
                CurrentChannel = ValueOrNull(envelope.CurrentChannel),
                ChannelsUri = ValueOrNull(envelope.ChannelsUri),
                Channels = envelope.Channels?.Ok == true ? SplitChannels(envelope.Channels.Value) : null,
                UpdateReadyOrRunning = ParseBool(envelope.UpdateReadyOrRunning),
                AutoUpdateDisabled = ParseBool(envelope.AutoUpdateDisabled),
                ChannelChangeAllowed = ParseBool(envelope.ChannelChangeAllowed),
            };
        }

        /// <summary>
        /// Only a field marked Ok contributes, and its value is trimmed; a null value stays null.
        /// </summary>
        private static string ValueOrNull(Shared.QueryFieldResult f) => f?.Ok == true ? f.Value?.Trim() : null;

        private static bool? ParseBool(Shared.QueryFieldResult f)
        {
            // bool.TryParse accepts "true" or "False" in any case; other text such as "yes" gives
            // null.
            return f?.Ok == true && bool.TryParse(f.Value, out var b) ? b : (bool?)null;
        }

        /// <summary>
        /// Example: "stable\r\nbeta\n  \n" yields ["stable", "beta"]; blank input yields an empty
        /// array, not null, so an answered empty list stays distinct from unanswered.
        /// </summary>
        private static IReadOnlyList<string> SplitChannels(string joined)
        {
            if (string.IsNullOrWhiteSpace(joined))
            {
                return Array.Empty<string>();
            }

            var parts = joined.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim())
                .Where(s => s.Length > 0);
            return parts.ToArray();
        }

        public void Dispose()
        {
            // The field is copied to a local before unsubscribing, then cleared so the handler is
            // removed once.
            var polling = _pollService;
            if (polling != null)
            {
                polling.Tick -= PollingService_Tick;
                _pollService = null;
            }
            // The provider is disposed last, after the tick handler is detached.
            _serviceProvider?.Dispose();
        }
    }
}
