using System;
using Updater.Shared;

namespace Updater.Shared.Telemetry;

/// <summary>
/// Selects the Application Insights connection string: the debug workspace when debug telemetry is
/// enabled, the production workspace otherwise.
/// </summary>
internal static class TelemetryConnectionStrings
{
    internal const string Debug =
        "InstrumentationKey=DEBUG_INSTRUMENTATION_KEY;IngestionEndpoint=https://westeurope-5.in.applicationinsights.azure.com/;LiveEndpoint=https://westeurope.livediagnostics.monitor.azure.com/;ApplicationId=DEBUG_APPLICATION_ID";

    internal const string Production =
        "InstrumentationKey=PRODUCTION_INSTRUMENTATION_KEY;IngestionEndpoint=https://westeurope-5.in.applicationinsights.azure.com/;LiveEndpoint=https://westeurope.livediagnostics.monitor.azure.com/;ApplicationId=PRODUCTION_APPLICATION_ID";

    /// <summary>
    /// Only the flag decides the result. Both strings share the same ingestion and live endpoints,
    /// so switching changes just the instrumentation key and application id.
    /// </summary>
    internal static string Select(bool debugTelemetryEnabled) =>
        debugTelemetryEnabled ? Debug : Production;
}
