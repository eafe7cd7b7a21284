/*
 * Builds and tears down the OpenTelemetry pipeline that exports traces and logs to Azure Monitor,
 * and starts activities tagged with installation and version details. SyncTelemetryState is meant
 * to be called repeatedly. It builds the tracer provider, logger factory and Trace listener when
 * the updater service reports telemetry on, and releases them when it reports off, tracking the
 * outcome in _enabled. StartActivity draws from one ActivitySource whose name the tracer provider
 * subscribes to. Dispose and the build-failure path both release resources through
 * ReleaseTelemetryResources.
 */
using System;
using System.Diagnostics;
using OpenTelemetry;
using OpenTelemetry.Resources;
using OpenTelemetry.Trace;
using UiPath.Connected.Updater.Api;
using UiPath.Connected.Updater.Core.ApplicationConstants;
using Microsoft.Extensions.Logging;
using Azure.Monitor.OpenTelemetry.Exporter;
using Microsoft.Extensions.Logging.Abstractions;
using OpenTelemetry.Logs;
using UiPath.Connected.Updater.Client.Telemetry;
using UiPath.Connected.Updater.Api.Config;
using Updater.Shared.Telemetry;

namespace UiPath.Connected.Updater.Core.Telemetry;

internal class BaseTelemetry : ITelemetry, IDisposable
{
    private readonly IActivityConfig _activityConfig;
    private readonly IUpdaterService _updaterService;
    private readonly ICoreHostConstants _coreHostConstants;
    private readonly ILogger<BaseTelemetry> _logger;
    private readonly ActivitySource _activitySource;
    /// <summary>
    /// Upper bound in milliseconds (10 seconds) that a flush waits for pending spans to export.
    /// </summary>
    private const int FlushTimeoutMs = 10000;
    private TracerProvider _tracerProvider;
    private ILoggerFactory _loggerFactory;
    private TelemetryLoggingListener _telemetryLoggingListener;
    private string _installationId;
    private string _version;
    /// <summary>
    /// True only after a full build succeeded; it stops rebuilding on every sync and is what the
    /// disable branch checks.
    /// </summary>
    private bool _enabled;

    public BaseTelemetry(
        IActivityConfig activityConfig,
        IUpdaterService updaterService,
        ICoreHostConstants coreHostConstants,
        ILogger<BaseTelemetry> logger)
    {
        _activityConfig = activityConfig;
        _updaterService = updaterService;
        _coreHostConstants = coreHostConstants;
        _logger = logger;
        _activitySource = new ActivitySource(_activityConfig.SourceName);
        _enabled = false;
    }

    public void SyncTelemetryState()
    {
        if (_updaterService.IsTelemetryEnabled())
        {
            // _enabled stays false after a failed build, so the next call with telemetry on
            // retries the whole build.
            if (_enabled is false)
            {
                try
                {
                    // Must be set before GetResourceBuilder, which stamps it as the service
                    // instance id.
                    _installationId = _updaterService.GetInstallationId();

                    _logger.LogTrace("Telemetry.SyncTelemetryState Enabling telemetry for installationId: {_installationId}", _installationId);
                    var resourceBuilder = GetResourceBuilder();
                    // Runs before the exporters are built so they see the environment variable it
                    // may set.
                    SuppressMacOsLocalNetworkPrompt();

                    _tracerProvider = Sdk.CreateTracerProviderBuilder()
                        .AddSource(_activityConfig.SourceName)
                        .SetResourceBuilder(resourceBuilder)
                        .AddAzureMonitorTraceExporter(options =>
                        {
                            options.ConnectionString = _updaterService.GetTelemetryConnectionString();
                            options.EnableLiveMetrics = false;
                            // Every span is exported: the exporter's default since 1.6 samples at 5 traces a second,
                            // which drops the first spans of a short run.
                            options.SamplingRatio = 1.0f;
                            options.TracesPerSecond = null;
                        })
                        .Build();

                    _loggerFactory = LoggerFactory.Create(builder => builder
                        .AddOpenTelemetry(logging => logging
                            .SetResourceBuilder(resourceBuilder)
                            .AddAzureMonitorLogExporter(options =>
                            {
                                options.ConnectionString = _updaterService.GetTelemetryConnectionString();
                                options.EnableLiveMetrics = false;
                            })));

                    // Handle 'Trace' level events
                    _telemetryLoggingListener = new TelemetryLoggingListener(_loggerFactory.CreateLogger<TelemetryLoggingListener>());
                    // Trace.Listeners is process-wide, so ReleaseTelemetryResources removes this
                    // listener before disposing it and the logger factory.
                    Trace.Listeners.Add(_telemetryLoggingListener);

                    _version = _coreHostConstants.GetUpdaterVersion() ?? string.Empty;

                    _logger.LogTrace("Telemetry.SyncTelemetryState Telemetry enabled for installationId: {_installationId}", _installationId);
                    _enabled = true;
                }
                catch (Exception ex)
                {
                    // Telemetry must not take the host down; log diagnostic and release anything we had partially built.
                    Trace.TraceWarning("Failed to enable telemetry: {0}", ex);
                    ReleaseTelemetryResources();
                }
            }
        }

        // Checked again rather than with else, so a service that reports off on this second call
        // is torn down in the same pass.
        if (_updaterService.IsTelemetryEnabled() is false)
        {
            if (_enabled)
            {
                _logger.LogTrace("Telemetry.SyncTelemetryState Disabling telemetry");
                // Dispose flushes and frees the pipeline but leaves the instance usable, so a
                // later sync can enable telemetry again.
                Dispose();
                _enabled = false;
            }
        }
    }

    /// <summary>
    /// With autoGenerateServiceInstanceId set, OpenTelemetry generates an instance id only when
    /// _installationId is null.
    /// </summary>
    private ResourceBuilder GetResourceBuilder() => ResourceBuilder.CreateDefault()
            .AddService("Connected", "UiPath", serviceVersion: null, autoGenerateServiceInstanceId: true, serviceInstanceId: _installationId);

    private static void SuppressMacOsLocalNetworkPrompt()
    {
        // Acts only on macOS and never overwrites an existing value of the variable.
        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX) &&
            string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("WEBSITE_SITE_NAME")))
        {
            Environment.SetEnvironmentVariable("WEBSITE_SITE_NAME", "UiPathConnected");
        }
    }

    public virtual Activity? StartActivity(string activityName, ActivityKind kind = default, string traceId = "", string spanId = "",
        string callerMemberName = "", string sourceFilePath = "")
    {
        Activity? activity = null;
        // A remote parent is used only when both ids are non-empty and parse. For example, a
        // 3-character traceId fails the 32-hex-character rule, and the activity starts as a new
        // root.
        if (!string.IsNullOrEmpty(traceId) && !string.IsNullOrEmpty(spanId) &&
            TryCreateActivityTraceId(traceId, out var activityTraceId) &&
            TryCreateActivitySpanId(spanId, out var activitySpanId))
        {
            // Marked Recorded and remote so the new span joins the caller's trace as a sampled
            // child.
            var activityContext = new ActivityContext(
                activityTraceId,
                activitySpanId,
                ActivityTraceFlags.Recorded,
                isRemote: true);

            activity = _activitySource.StartActivity(activityName, kind, activityContext);
        }
        else
        {
            activity = _activitySource.StartActivity(activityName, kind);
        }

        // Every tag uses ?. because StartActivity returns null when nothing listens to the source,
        // for example while this instance's tracer provider is not built.
        activity?.SetTag("InstallationId", _installationId);
        // Only emitted when an installation id source has actually been resolved.
        if (_updaterService is IInstallationIdDiagnostics installationIdDiagnostics)
        {
            var installIdSource = installationIdDiagnostics.GetInstallationIdSource();
            if (installIdSource != InstallationIdSource.None)
            {
                activity?.SetTag("InstallationIdSource", installIdSource.ToString());
                activity?.SetTag("InstallationIdConflict", installationIdDiagnostics.HasInstallationIdConflict());
            }
        }
        activity?.SetTag("UpdaterVersion", _version);
        activity?.SetTag("CommitHash", Observability.AssemblyVersionInfo.GetCommitHash(System.Reflection.Assembly.GetEntryAssembly()!));
        activity?.SetEnvironmentTags();
        // PerUser / PerMachine install scope.
        activity?.SetTag("PerUser", _updaterService.IsPerUser());

        return activity;
    }

    /// <summary>
    /// Does nothing when the pipeline is not built; otherwise blocks up to FlushTimeoutMs.
    /// </summary>
    public void Flush() => _tracerProvider?.ForceFlush(FlushTimeoutMs);

    public void Dispose()
    {
        // Buffered spans are flushed, waiting up to FlushTimeoutMs, before the provider is
        // released.
        _tracerProvider?.ForceFlush(FlushTimeoutMs);
        ReleaseTelemetryResources();
    }

    /// <summary>
    /// Tears down every telemetry resource this instance owns so any partially-built pipeline can be released safely in a single place (called from both Dispose and build-failure paths).
    /// </summary>
    private void ReleaseTelemetryResources()
    {
        // Each resource is null-checked and then nulled, so calling this after a partial build or
        // twice in a row does nothing extra.
        if (_telemetryLoggingListener is not null)
        {
            Trace.Listeners.Remove(_telemetryLoggingListener);
            _telemetryLoggingListener.Dispose();
            _telemetryLoggingListener = null;
        }

        _loggerFactory?.Dispose();
        _loggerFactory = null;

        _tracerProvider?.Dispose();
        _tracerProvider = null;
    }

    internal static bool TryCreateActivityTraceId(string? traceId, out ActivityTraceId activityTraceId)
    {
        try
        {
            // CreateFromString throws unless the text is 32 hex characters. A null string becomes
            // an empty span and also throws. Every failure maps to false.
            activityTraceId = ActivityTraceId.CreateFromString(traceId.AsSpan());
            return true;
        }
        catch (Exception)
        {
            activityTraceId = default;
            return false;
        }
    }

    internal static bool TryCreateActivitySpanId(string? spanId, out ActivitySpanId activitySpanId)
    {
        try
        {
            // Same pattern for span ids, which need 16 hex characters.
            activitySpanId = ActivitySpanId.CreateFromString(spanId.AsSpan());
            return true;
        }
        catch (Exception)
        {
            activitySpanId = default;
            return false;
        }
    }
}
