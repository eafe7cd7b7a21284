/*
 * Runs installation-id provisioning at startup without letting it block, decides which polling
 * results deserve a telemetry event, and tags every telemetry activity with updater state. Ensure
 * wraps EnsureCore so any exception becomes a trace warning and an AlreadyEstablished result. The
 * throttle keeps only the last result code, under a lock. ZeusTelemetry starts the activity
 * through its base, then tags it from one engine-state snapshot, the state manager's save-failure
 * count and, when configured, the channel and a redacted channels URL.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using UiPath.Connected.Updater.Api;
using UiPath.Connected.Updater.Api.Config;
using UiPath.Connected.Updater.Client;
using UiPath.Connected.Updater.Client.Telemetry;
using UiPath.Connected.Updater.Core.Engine;
using UiPath.Connected.Updater.Core.ApplicationConstants;
using UiPath.Connected.Updater.Core.StateManagement;

namespace UiPath.Connected.Updater.Core.Telemetry
{
    /// <summary>
    /// Resolves the installation id once at startup. Best-effort: a failure is logged and
    /// does not block startup.
    /// </summary>
    public static class InstallationIdStartup
    {
        public static InstallationIdSource Ensure(IUpdaterService updaterService)
        {
            try
            {
                return EnsureCore(updaterService);
            }
            catch (Exception ex)
            {
                Trace.TraceWarning($"EnsureInstallationId skipped: {ex.Message}");
                // A failure is reported as AlreadyEstablished, the same value returned when the
                // service offers no provisioning, so the result alone does not tell these cases
                // apart.
                return InstallationIdSource.AlreadyEstablished;
            }
        }

        /// <summary>
        /// Kept out of line so that a failure to load the types this method references is raised
        /// when it is called, inside Ensure's try block, rather than while Ensure itself is
        /// compiled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static InstallationIdSource EnsureCore(IUpdaterService updaterService)
        {
            if (updaterService is not IInstallationIdProvisioning provisioning)
            {
                return InstallationIdSource.AlreadyEstablished;
            }

            var source = provisioning.EnsureInstallationId();
            Trace.TraceInformation($"Installation id resolved at startup from {source}.");
            return source;
        }
    }

    internal sealed class PollingTelemetryThrottle : IPollingTelemetryThrottle
    {
        internal const string ReasonFirstDispatch = "FirstDispatch";
        internal const string ReasonResultChange = "ResultChange";

        private readonly object _lock = new();
        private int? _lastResultCode;

        /// <summary>
        /// Emits on the first call, then only when the code differs from the last one seen; the
        /// lock makes the compare and the update one step across threads. Example: codes 3, 3, 7,
        /// 7, 3 give FirstDispatch, suppressed with an empty reason, ResultChange, suppressed,
        /// ResultChange.
        /// </summary>
        public bool ShouldEmit(int currentResultCode, out string reason)
        {
            lock (_lock)
            {
                if (!_lastResultCode.HasValue)
                {
                    _lastResultCode = currentResultCode;
                    reason = ReasonFirstDispatch;
                    return true;
                }

                if (_lastResultCode == currentResultCode)
                {
                    reason = string.Empty;
                    return false;
                }

                _lastResultCode = currentResultCode;
                reason = ReasonResultChange;
                return true;
            }
        }
    }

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
            Microsoft.Extensions.Logging.ILogger<BaseTelemetry> logger,
            IStateManager stateManager)
            : base(activityConfig, updaterService, coreHostConstants, logger)
        {
            _configurationProvider = configurationProvider;
            _engineState = engineState;
            _stateManager = stateManager;
        }

        public override Activity StartActivity(string activityName, ActivityKind kind = ActivityKind.Internal, string traceId = "", string spanId = "",
            string callerMemberName = "", string sourceFilePath = "")
        {
            var activity = base.StartActivity(activityName, kind, traceId, spanId);

            // Read once so the current and target tags all describe the same snapshot; every tag
            // uses ?. so a null activity is returned untagged.
            var snapshot = _engineState.Snapshot;

            activity?.SetTag("CurrentPlatformVersion", snapshot.Current?.PlatformVersion);

            // Tagged only when state saves have failed; readers treat absent and zero the same.
            var saveFailures = _stateManager.SaveFailureCount;
            if (saveFailures > 0)
            {
                activity?.SetTag("StateSaveFailures", saveFailures);
            }

            var target = snapshot.Target;
            if (target != null)
            {
                activity?.SetTag("TargetPlatformVersion", target.PlatformVersion);
                activity?.SetTag("TargetPlatformStatus", target.Status);
            }

            if (_configurationProvider.IsConfigured())
            {
                var configuration = _configurationProvider.GetConfiguration();
                activity?.SetTag("UpdateChannel", configuration.ChannelName);
                activity?.SetTag("ChannelsListUrl", ChannelsUrlRedaction.Redact(configuration.ChannelsDownloadURL));
            }

            return activity;
        }
    }
}
