/*
 * JSON data contract for the id file; the id starts as Guid.Empty, and a null read back is reset
 * to it, so a deserialized object never holds null.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace UiPath.Connected.Updater.Api.Config
{
    [DataContract]
    public class LegacyInstallationId
    {
        [DataMember(IsRequired = false)]
        internal string? InstallationId { get; set; } = Guid.Empty.ToString();
        internal static readonly string File = $"UiPath\\UpdateService\\{Environment.MachineName}\\installation.json";

        [OnDeserialized]
        private void OnDeserialized(StreamingContext c)
        {
            InstallationId ??= Guid.Empty.ToString();
        }
    }
}
