/*
 * Reports whether telemetry is on and where it is sent.
 */
namespace UiPath.Connected.Updater.Api;

public interface ITelemetryInfo
{
    bool IsTelemetryEnabled();
    string GetTelemetryConnectionString();
}
