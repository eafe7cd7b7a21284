/*
 * Bundles the resolved installation id, the updater API settings and the connected-platform flag
 * behind the telemetry and id-diagnostics interfaces. Each getter forwards to an object or value
 * captured at construction; the UpdaterApi is held by reference, so changes made to that instance
 * later are visible here.
 */
namespace UiPath.Connected.Updater.Api.Config
{
    public class Configuration : ITelemetryInfo, IInstallationIdDiagnostics
    {
        private readonly LegacyInstallationId _installation;
        private readonly UpdaterApi _api;
        private readonly InstallationIdSource _installationIdSource;
        private readonly bool _installationIdConflict;

        /// <summary>
        /// Source defaults to NotResolved and conflict to false for callers that did not resolve
        /// the id through a store.
        /// </summary>
        internal Configuration(LegacyInstallationId installationId, UpdaterApi api, bool usingConnectedPlatform,
            InstallationIdSource installationIdSource = InstallationIdSource.NotResolved,
            bool installationIdConflict = false)
        {
            _installation = installationId;
            _api = api;
            UsingConnectedPlatform = usingConnectedPlatform;
            _installationIdSource = installationIdSource;
            _installationIdConflict = installationIdConflict;
        }

        public string GetInstallationId() => _installation.InstallationId;

        public InstallationIdSource GetInstallationIdSource() => _installationIdSource;

        public bool HasInstallationIdConflict() => _installationIdConflict;

        /// <summary>
        /// A newly constructed UpdaterApi has TelemetryDisabled true, so it reports telemetry off
        /// until configured.
        /// </summary>
        public bool IsTelemetryEnabled() => _api.TelemetryEnabled;
        public string GetTelemetryConnectionString() => _api.TelemetryConnectionString;

        public string GetCulture() => _api.Culture;

        public string GetUpdaterAppPath() => _api.UpdaterAppPath;

        public bool UsingConnectedPlatform { get; }
    }
}
