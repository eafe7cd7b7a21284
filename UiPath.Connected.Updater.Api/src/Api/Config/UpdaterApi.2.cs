/*
 * JSON data contract for the updater API settings: telemetry, culture and app path, each with a
 * default when the field is absent.
 */
using System.Runtime.Serialization;

namespace UiPath.Connected.Updater.Api.Config;

[DataContract]
public class UpdaterApi
{
    internal const string File = "UiPathConnected\\Updater\\apiconfig.json";

    [DataMember(IsRequired = false)]
    public bool TelemetryDisabled { get; set; } = true;

    [DataMember(IsRequired = false)]
    public string TelemetryConnectionString { get; set; } = string.Empty;

    [DataMember(IsRequired = false)]
    public string Culture { get; set; } = System.Globalization.CultureInfo.CurrentUICulture.Name;

    [DataMember(IsRequired = false)]
    public string UpdaterAppPath { get; set; } = string.Empty;

    internal bool TelemetryEnabled => !TelemetryDisabled;

    /// <summary>
    /// Deserialization bypasses the property initializers, so an omitted or null string would stay
    /// null. Each one gets the same default a fresh instance has.
    /// </summary>
    [OnDeserialized]
    private void OnDeserialized(StreamingContext c)
    {
        if (TelemetryConnectionString == null)
        {
            TelemetryConnectionString = string.Empty;
        }

        if (Culture == null)
        {
            Culture = System.Globalization.CultureInfo.CurrentUICulture.Name;
        }

        if (UpdaterAppPath == null)
        {
            UpdaterAppPath = string.Empty;
        }
    }
}
