/*
 * JSON data contract for the updater API settings. The serializer skips property initializers, so
 * after deserialization each string left null, whether missing or explicitly null in the JSON, is
 * restored to its default: empty, or the current UI culture name.
 */
using System.Globalization;
using System.Runtime.Serialization;

namespace UiPath.Connected.Updater.Api.Config
{
    [DataContract]
    public class UpdaterApi
    {
        [DataMember(IsRequired = false)]
        public bool TelemetryDisabled { get; set; } = true;
        /// <summary>
        /// Inverted flag read by Configuration.IsTelemetryEnabled.
        /// </summary>
        internal bool TelemetryEnabled => !TelemetryDisabled;
        [DataMember(IsRequired = false)]
        public string TelemetryConnectionString { get; set; } = string.Empty;
        [DataMember(IsRequired = false)]
        public string Culture { get; set; } = CultureInfo.CurrentUICulture.Name;
        [DataMember(IsRequired = false)]
        public string UpdaterAppPath { get; set; } = string.Empty;

        [OnDeserialized]
        private void OnDeserialized(StreamingContext c)
        {
            TelemetryConnectionString ??= string.Empty;
            Culture ??= CultureInfo.CurrentUICulture.Name;
            UpdaterAppPath ??= string.Empty;
        }

        internal const string File = "UiPathConnected\\Updater\\apiconfig.json";
    }
}
