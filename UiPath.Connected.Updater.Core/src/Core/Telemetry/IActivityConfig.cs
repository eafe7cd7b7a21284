/*
 * Supplies the source name used for telemetry activities.
 */
namespace UiPath.Connected.Updater.Core.Telemetry;

internal interface IActivityConfig
{
    string SourceName { get; }
}
