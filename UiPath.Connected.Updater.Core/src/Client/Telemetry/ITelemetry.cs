using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace UiPath.Connected.Updater.Client.Telemetry;

public interface ITelemetry : IDisposable
{
    void SyncTelemetryState();
    /// <summary>
    /// Returns null when no listener is sampling, so callers must null-check.
    /// </summary>
    Activity? StartActivity(string activityName, ActivityKind kind = ActivityKind.Internal, string traceId = "", string parentSpanId = "",
        [CallerMemberName] string callerMemberName = "", [CallerFilePath] string sourceFilePath = "");

    /// <summary>
    /// Exports the spans still pending, before the process hands over to another one.
    /// </summary>
    void Flush();
}
