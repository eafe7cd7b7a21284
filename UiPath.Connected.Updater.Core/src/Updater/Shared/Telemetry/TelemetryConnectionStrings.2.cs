/*
 * Holds two telemetry connection strings and picks one of them from a single flag.
 */
namespace Updater.Shared.Telemetry
{
    internal static class TelemetryConnectionStrings
    {
        internal const string Debug = "InstrumentationKey=<debug-instrumentation-key>;IngestionEndpoint=https://westeurope-5.in.applicationinsights.azure.com/;LiveEndpoint=https://westeurope.livediagnostics.monitor.azure.com/;ApplicationId=<debug-application-id>";
        internal const string Production = "InstrumentationKey=<production-instrumentation-key>;IngestionEndpoint=https://westeurope-5.in.applicationinsights.azure.com/;LiveEndpoint=https://westeurope.livediagnostics.monitor.azure.com/;ApplicationId=<production-application-id>";

        /// <summary>
        /// True selects Debug and false selects Production; the flag is the only input, so which
        /// string is used is decided entirely by the caller.
        /// </summary>
        internal static string Select(bool debugTelemetryEnabled)
        {
            return debugTelemetryEnabled ? TelemetryConnectionStrings.Debug : TelemetryConnectionStrings.Production;
        }
    }
}
