namespace UiPath.Connected.Updater.Core.Telemetry;

/// <summary>
/// Decides whether one polling round should emit its enriched Activity telemetry.
/// Tracks one bit of state (the last result code observed):
/// <list type="bullet">
/// <item><description>Round 1 after process start: always emit (<c>FirstDispatch</c>).</description></item>
/// <item><description>Subsequent rounds: emit only when <c>resultCode</c> differs from the prior round
/// (<c>ResultChange</c>).</description></item>
/// </list>
/// State resets on process restart.
/// </summary>
internal sealed class PollingTelemetryThrottle : IPollingTelemetryThrottle
{
    private readonly object _lock = new();
    private int? _lastResultCode;

    /// <summary>
    /// Reason string used when the start-of-process always-emit branch fires.
    /// </summary>
    internal const string ReasonFirstDispatch = "FirstDispatch";

    /// <summary>
    /// Reason string used when emit fired because resultCode changed.
    /// </summary>
    internal const string ReasonResultChange = "ResultChange";

    /// <inheritdoc />
    public bool ShouldEmit(int currentResultCode, out string reason)
    {
        // Serializes the compare-and-update so concurrent rounds cannot both see the same change.
        lock (_lock)
        {
            // A null last code marks the first call after process start.
            if (_lastResultCode is null)
            {
                _lastResultCode = currentResultCode;
                reason = ReasonFirstDispatch;
                return true;
            }

            if (_lastResultCode != currentResultCode)
            {
                _lastResultCode = currentResultCode;
                reason = ReasonResultChange;
                return true;
            }

            // Reason is empty only when false is returned. Example: codes 0,0,3,3,0 emit on the
            // first, third and fifth calls.
            reason = string.Empty;
            return false;
        }
    }
}
