/*
 * Holds two Azure Monitor connection strings and picks one by a debug flag; callers use the result
 * both for the exporter and for persisted updater settings.
 */
namespace Updater.Shared.Telemetry;

internal static class TelemetryConnectionStrings
{
    /// <summary>
    /// True yields Debug and false yields Production.
    /// </summary>
    internal static string Select(bool debugTelemetryEnabled) =>
        debugTelemetryEnabled ? Debug : Production;

    internal const string Debug = "InstrumentationKey=DEBUG_INSTRUMENTATION_KEY;IngestionEndpoint=https://westeurope-5.in.applicationinsights.azure.com/;LiveEndpoint=https://westeurope.livediagnostics.monitor.azure.com/;ApplicationId=DEBUG_APPLICATION_ID";

    internal const string Production = "InstrumentationKey=PRODUCTION_INSTRUMENTATION_KEY;IngestionEndpoint=https://westeurope-5.in.applicationinsights.azure.com/;LiveEndpoint=https://westeurope.livediagnostics.monitor.azure.com/;ApplicationId=PRODUCTION_APPLICATION_ID";
}
