/*
 * Declares deciding whether to emit telemetry for a polling result code, with the reason returned
 * as output.
 */
namespace UiPath.Connected.Updater.Core.Telemetry;

public interface IPollingTelemetryThrottle
{
    bool ShouldEmit(int currentResultCode, out string reason);
}
