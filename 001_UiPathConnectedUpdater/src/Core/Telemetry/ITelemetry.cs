using System.Diagnostics;

namespace UiPath.Connected.Updater.Core.Telemetry;

public interface ITelemetry : IDisposable
{
    void SyncTelemetryState();
    /// <summary>
    /// Returns null when no listener is sampling, so callers must null-check.
    /// </summary>
    Activity? StartActivity(string activityName, ActivityKind kind = ActivityKind.Internal, string traceId = "", string spanId = "");
}
