namespace UiPath.Connected.Updater.Api;

/// <summary>
/// Mock environment for development purposes.
/// </summary>
public static class MockConfig
{
    /// <summary>
    /// Whether Connected (CUPv2) should be used. If not mocked, the installation process will decide.
    /// </summary>
    public const string ConnectedPlatformAvailableEnvVariable = "UIPATH_CP";

    /// <summary>
    /// Installation ID. If not mocked, the Updater App will retrieve and map the data from the APIs.
    /// </summary>
    public const string InstallationIdEnvVariable = "UIPATH_CP_INSTALL_ID";

    /// <summary>
    /// Whether an update is available or running (applies to both traditional and connected modes).
    /// </summary>
    public const string UpdateAvailableOrRunningEnvVariable = "UIPATH_CP_UPDATE_AVAILABLE";

    /// <summary>
    /// Simulates computation time in ms before responding to the app. 
    /// </summary>
    public const string TaskDelayBeforeResponseMsEnvVariable = "UIPATH_CP_TASK_DELAY_BEFORE_RESPONSE_MS";

    /// <summary>
    /// Whether the telemetry library should be used. If not mocked, the installation process will decide.
    /// </summary>
    public const string TelemetryAvailableEnvVariable = "UIPATH_CP_TELEMETRY_AVAILABLE";

    /// <summary>
    /// App insights telemetry connection string. If not mocked, the installation process will decide.
    /// </summary>
    public const string TelemetryConnectionStringEnvVariable = "UIPATH_CP_TELEMETRY_CONN_STRING";

    /// <summary>
    /// Sets "UIPATH_CP" environment variable for mocking.
    /// </summary>
    /// <remarks>
    /// To check mocking is in place, use <see cref="EnvironmentVariableDetector.IsConnectedPlatformEnvVariableSet()"/>
    /// </remarks>
    public static bool UsingConnectedPlatform
    {
        // Only the variable's presence matters; "any value" just marks it as set, and false
        // removes it.
        get => Environment.GetEnvironmentVariable(ConnectedPlatformAvailableEnvVariable) != null;
        set => Environment.SetEnvironmentVariable(ConnectedPlatformAvailableEnvVariable, value ? "any value" : null);
    }

    /// <summary>
    /// Sets "UIPATH_CP_INSTALL_ID" environment variable for mocking.
    /// </summary>
    /// <remarks>
    /// To check mocking is in place, use <see cref="EnvironmentVariableDetector.IsInstallationIdEnvVariableSet()"/>
    /// To retrieve the value, use <see cref="EnvironmentVariableDetector.GetConnectedPerMachineId()"/>
    /// </remarks>
    public static string InstallationId
    {
        // An unset variable reads as an empty string, never null.
        get => Environment.GetEnvironmentVariable(InstallationIdEnvVariable) ?? string.Empty;
        set => Environment.SetEnvironmentVariable(InstallationIdEnvVariable, value);
    }

    public static bool UpdateAvailableOrRunning
    {
        get => Environment.GetEnvironmentVariable(UpdateAvailableOrRunningEnvVariable) != null;
        set => Environment.SetEnvironmentVariable(UpdateAvailableOrRunningEnvVariable, value ? "any value" : null);
    }

    public static int TaskDelayBeforeResponseMs
    {
        // An unset variable reads as 0; a value that is not an integer makes int.Parse throw.
        get => int.Parse(Environment.GetEnvironmentVariable(TaskDelayBeforeResponseMsEnvVariable) ?? "0");
        // Zero or a negative value removes the variable, so -5 reads back as 0.
        set => Environment.SetEnvironmentVariable(TaskDelayBeforeResponseMsEnvVariable, value > 0 ? value.ToString() : null);
    }

    public static bool TelemetryAvailable
    {
        get => Environment.GetEnvironmentVariable(TelemetryAvailableEnvVariable) != null;
        set => Environment.SetEnvironmentVariable(TelemetryAvailableEnvVariable, value ? "any value" : null);
    }

    public static string? TelemetryConnectionString
    {
        // Unlike InstallationId, this returns null when unset.
        get => Environment.GetEnvironmentVariable(TelemetryConnectionStringEnvVariable);
        set => Environment.SetEnvironmentVariable(TelemetryConnectionStringEnvVariable, value);
    }
}
