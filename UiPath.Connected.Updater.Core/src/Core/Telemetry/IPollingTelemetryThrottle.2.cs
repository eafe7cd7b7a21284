/*
 * Decides from a result code whether polling telemetry is emitted, returning a reason.
 */
namespace UiPath.Connected.Updater.Core.Telemetry;

public interface IPollingTelemetryThrottle
{
    bool ShouldEmit(int currentResultCode, out string reason);
}
