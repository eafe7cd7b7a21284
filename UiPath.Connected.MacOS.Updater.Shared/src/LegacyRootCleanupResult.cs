namespace UiPath.Connected.MacOS.Updater.Shared;

/// <summary>
/// How one pass of <see cref="LegacyRootCleanup"/> ended; the name is the telemetry tag value. Busy and Failed are
/// tried again later; the others end the cleanup.
/// </summary>
public enum LegacyRootCleanupResult
{
    NotApplicable,
    Absent,
    NotOurs,
    Busy,
    Deleted,
    Failed
}
