namespace UiPath.Connected.Updater.Client;

public static class ClientEnvironment
{
    /// <summary>
    /// True when UIPATH_CP_DEBUG_TELEMETRY is set, as IEnvironmentVariableService.IsDebugTelemetryEnabled reads it.
    /// </summary>
    public static bool IsDebugTelemetryEnabled() => new Shared.EnvironmentVariables.EnvironmentVariableService().IsDebugTelemetryEnabled();
}
