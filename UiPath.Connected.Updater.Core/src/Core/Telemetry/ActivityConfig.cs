/*
 * Holds the ActivitySource name given at construction for telemetry setup.
 */
namespace UiPath.Connected.Updater.Core.Telemetry
{
    internal class ActivityConfig : IActivityConfig
    {
        public ActivityConfig(string telemetrySourceName) => SourceName = telemetrySourceName;

        public string SourceName { get; }
    }
}
