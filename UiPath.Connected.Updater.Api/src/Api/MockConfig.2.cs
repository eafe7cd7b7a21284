using System;

namespace UiPath.Connected.Updater.Api
{
    /// <summary>
    /// Centralizes all environment variables used for testing/mocking Connected Platform behavior.
    /// These variables should only be set in test infrastructure, not in production code.
    /// </summary>
    public static class MockConfig
    {
        /// <summary>
        /// Environment variable name to mock Connected Platform availability.
        /// Any value (including empty/whitespace) enables the mock.
        /// When set, <see cref="UsingConnectedPlatform"/> returns true.
        /// </summary>
        public const string ConnectedPlatformAvailableEnvVariable = "UIPATH_CP";

        /// <summary>
        /// Environment variable name for mock installation ID.
        /// </summary>
        public const string InstallationIdEnvVariable = "UIPATH_CP_INSTALL_ID";

        /// <summary>
        /// Environment variable name to mock UpdateReadyOrRunning behavior.
        /// Any value (including empty/whitespace) enables the mock.
        /// </summary>
        public const string UpdateAvailableOrRunningEnvVariable = "UIPATH_CP_UPDATE_AVAILABLE";

        /// <summary>
        /// Environment variable name for mock response delay in milliseconds.
        /// </summary>
        public const string TaskDelayBeforeResponseMsEnvVariable = "UIPATH_CP_TASK_DELAY_BEFORE_RESPONSE_MS";

        /// <summary>
        /// Environment variable name to mock telemetry availability.
        /// Any value (including empty/whitespace) enables the mock.
        /// </summary>
        public const string TelemetryAvailableEnvVariable = "UIPATH_CP_TELEMETRY_AVAILABLE";

        /// <summary>
        /// Environment variable name for mock telemetry connection string.
        /// </summary>
        public const string TelemetryConnectionStringEnvVariable = "UIPATH_CP_TELEMETRY_CONN_STRING";

        /// <summary>
        /// Gets or sets whether to use a mocked version of ConnectedPlatform.
        /// Setting this to false removes the mock environment variable.
        /// </summary>
        public static bool UsingConnectedPlatform
        {
            // Presence alone counts, so even an empty value turns the mock on; only a removed
            // variable reads as false.
            get => Environment.GetEnvironmentVariable(ConnectedPlatformAvailableEnvVariable) != null;
            // The stored text is never read back, so any non-null value would do; null deletes the
            // variable.
            set => Environment.SetEnvironmentVariable(ConnectedPlatformAvailableEnvVariable, value ? "any value" : null);
        }

        /// <summary>
        /// Gets or sets the mock installation ID.
        /// Setting to null or empty removes the mock environment variable.
        /// </summary>
        public static string InstallationId
        {
            // An unset variable reads as empty rather than null, so callers never see null from
            // this getter.
            get => Environment.GetEnvironmentVariable(InstallationIdEnvVariable) ?? string.Empty;
            // Setting null deletes the variable, and on .NET setting an empty string deletes it as
            // well.
            set => Environment.SetEnvironmentVariable(InstallationIdEnvVariable, value);
        }

        /// <summary>
        /// Gets or sets whether to mock update available or running state.
        /// </summary>
        public static bool UpdateAvailableOrRunning
        {
            get => Environment.GetEnvironmentVariable(UpdateAvailableOrRunningEnvVariable) != null;
            set => Environment.SetEnvironmentVariable(UpdateAvailableOrRunningEnvVariable, value ? "any value" : null);
        }

        /// <summary>
        /// Gets or sets the mock response delay in milliseconds.
        /// Setting to 0 or negative value removes the delay.
        /// </summary>
        public static int TaskDelayBeforeResponseMs
        {
            get
            {
                var value = Environment.GetEnvironmentVariable(TaskDelayBeforeResponseMsEnvVariable);
                // A present but non-numeric value makes int.Parse throw, so the getter is not
                // tolerant of bad text.
                return value == null ? 0 : int.Parse(value);
            }
            // Zero and negatives clear the variable, so the getter then reports 0; for example,
            // 250 is stored as "250".
            set => Environment.SetEnvironmentVariable(TaskDelayBeforeResponseMsEnvVariable, value > 0 ? value.ToString() : null);
        }

        /// <summary>
        /// Gets or sets whether telemetry is available.
        /// </summary>
        public static bool TelemetryAvailable
        {
            get => Environment.GetEnvironmentVariable(TelemetryAvailableEnvVariable) != null;
            set => Environment.SetEnvironmentVariable(TelemetryAvailableEnvVariable, value ? "any value" : null);
        }

        /// <summary>
        /// Gets or sets the mock telemetry connection string.
        /// </summary>
        public static string TelemetryConnectionString
        {
            // Unlike InstallationId, an unset variable comes back as null here, not as empty.
            get => Environment.GetEnvironmentVariable(TelemetryConnectionStringEnvVariable);
            set => Environment.SetEnvironmentVariable(TelemetryConnectionStringEnvVariable, value);
        }
    }
}
