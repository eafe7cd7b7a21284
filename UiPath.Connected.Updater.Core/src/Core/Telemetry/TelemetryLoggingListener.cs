using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Updater.Shared.Telemetry;

namespace UiPath.Connected.Updater.Core.Telemetry;

/// <summary>
/// Trace listener that forwards <see cref="Trace"/> messages (and any Activity context accessible via <see cref="Activity.Current"/>)
/// to an OpenTelemetry-backed <see cref="ILogger"/> instance and also sets the current <see cref="Activity.Current"/> status for
/// <see cref="TraceEventType.Error"/> or <see cref="TraceEventType.Critical"/> events.
/// </summary>
public sealed class TelemetryLoggingListener : TraceListener
{
    private readonly ILogger<TelemetryLoggingListener> _logger;

    public TelemetryLoggingListener(ILogger<TelemetryLoggingListener> logger) => _logger = logger;

    public override void Write(string? message)
    {
        // Intentionally empty, messages are forwarded by TraceEvent.
    }

    public override void WriteLine(string? message)
    {
        // Intentionally empty, messages are forwarded by TraceEvent.
    }

    public override void TraceEvent(TraceEventCache? eventCache, string source, TraceEventType eventType, int id, string? message)
    {
        // Empty messages have no actionable content, so they are not forwarded to the logging system.
        if (string.IsNullOrEmpty(message))
        {
            return;
        }

        // Verbose and lower levels are dropped here, so the Verbose branch of the mapper is never
        // reached from this method.
        if (eventType is not TraceEventType.Critical and not TraceEventType.Error and not TraceEventType.Warning and not TraceEventType.Information)
        {
            return;
        }

        // Marks the ambient activity as failed so the error shows on the span as well as in the
        // log.
        if (eventType is TraceEventType.Critical or TraceEventType.Error)
        {
            Activity.Current?.SetStatus(ActivityStatusCode.Error);
        }

        var logLevel = MapTraceEventTypeToLogLevel(eventType);
        // Messages pass through the redactor before export.
        _logger.Log(logLevel, TelemetryRedactor.RedactedValue(message));
    }

    internal static LogLevel MapTraceEventTypeToLogLevel(TraceEventType eventType) => eventType switch
    {
        TraceEventType.Critical => LogLevel.Critical,
        TraceEventType.Error => LogLevel.Error,
        TraceEventType.Warning => LogLevel.Warning,
        TraceEventType.Information => LogLevel.Information,
        TraceEventType.Verbose => LogLevel.Debug,
        _ => LogLevel.Information,
    };
}
