/*
 * Holds one installation scope's resolved settings. A Configuration wraps a LegacyInstallationId
 * and an UpdaterApi and forwards its getters to them. It also carries the id source and the
 * conflict flag given at construction. LegacyInstallationId is the JSON data contract for the
 * installation id, and it falls back to the zero guid whenever the id is missing.
 */
using System;
using System.Runtime.Serialization;

namespace UiPath.Connected.Updater.Api.Config;

public class Configuration : ITelemetryInfo, IInstallationIdDiagnostics
{
    private readonly LegacyInstallationId _installation;

    private readonly UpdaterApi _api;

    private readonly InstallationIdSource _installationIdSource;

    private readonly bool _installationIdConflict;

    public string GetInstallationId() => _installation.InstallationId;

    public InstallationIdSource GetInstallationIdSource() => _installationIdSource;

    public bool HasInstallationIdConflict() => _installationIdConflict;

    public bool IsTelemetryEnabled() => _api.TelemetryEnabled;

    public string GetTelemetryConnectionString() => _api.TelemetryConnectionString;

    public string GetCulture() => _api.Culture;

    public string GetUpdaterAppPath() => _api.UpdaterAppPath;

    public bool UsingConnectedPlatform { get; }

    /// <summary>
    /// Only this assembly can build one. The source defaults to NotResolved and the conflict flag
    /// to false when a caller has no resolution details.
    /// </summary>
    internal Configuration(LegacyInstallationId installationId, UpdaterApi api, bool usingConnectedPlatform,
        InstallationIdSource installationIdSource = InstallationIdSource.NotResolved, bool installationIdConflict = false)
    {
        _installation = installationId;
        _api = api;
        UsingConnectedPlatform = usingConnectedPlatform;
        _installationIdSource = installationIdSource;
        _installationIdConflict = installationIdConflict;
    }
}

[DataContract]
public class LegacyInstallationId
{
    [OnDeserialized]
    private void OnDeserialized(StreamingContext c)
    {
        // Data contract deserialization does not run property initializers, so a document that
        // omits or nulls the id leaves null here. The zero guid is substituted instead.
        if (InstallationId == null)
        {
            InstallationId = Guid.Empty.ToString();
        }
    }

    [DataMember(IsRequired = false)]
    internal string InstallationId { get; set; } = Guid.Empty.ToString();
    internal static readonly string File = "UiPath\\UpdateService\\" + Environment.MachineName + "\\installation.json";
}
