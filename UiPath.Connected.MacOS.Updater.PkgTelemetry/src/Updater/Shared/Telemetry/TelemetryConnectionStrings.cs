/*
 * Holds two Application Insights connection strings that differ only in key and application ID,
 * and picks one by a debug flag.
 */
using System;

namespace Updater.Shared.Telemetry;

internal static class TelemetryConnectionStrings
{
    internal const string Debug =
        "InstrumentationKey=<debug-instrumentation-key>;" +
        "IngestionEndpoint=https://westeurope-5.in.applicationinsights.azure.com/;" +
        "LiveEndpoint=https://westeurope.livediagnostics.monitor.azure.com/;" +
        "ApplicationId=<debug-application-id>";

    internal const string Production =
        "InstrumentationKey=<production-instrumentation-key>;" +
        "IngestionEndpoint=https://westeurope-5.in.applicationinsights.azure.com/;" +
        "LiveEndpoint=https://westeurope.livediagnostics.monitor.azure.com/;" +
        "ApplicationId=<production-application-id>";

    /// <summary>
    /// true gives Debug and false gives Production; both send to the same ingestion and live
    /// endpoints.
    /// </summary>
    internal static string Select(bool debugTelemetryEnabled) =>
        debugTelemetryEnabled ? Debug : Production;
}
