/*
 * Data contract for the platform status query: an ok flag plus optional status, error code and
 * text, current and target platform versions, and a general error string. Null members are
 * omitted.
 */
using System.Runtime.Serialization;

namespace UiPath.Connected.Updater.Shared
{
    // camelCase JSON shape for the platform status query.
    [DataContract]
    public class PlatformStatusPayload
    {
        /// <summary>
        /// Ok has no EmitDefaultValue setting, so false is still written and a reader can always
        /// check it.
        /// </summary>
        [DataMember(Name = "ok")]
        public bool Ok { get; set; }

        [DataMember(Name = "status", EmitDefaultValue = false)]
        public string Status { get; set; }

        [DataMember(Name = "errorCode", EmitDefaultValue = false)]
        public string ErrorCode { get; set; }

        [DataMember(Name = "errorText", EmitDefaultValue = false)]
        public string ErrorText { get; set; }

        [DataMember(Name = "currentPlatformVersion", EmitDefaultValue = false)]
        public string CurrentPlatformVersion { get; set; }

        [DataMember(Name = "targetPlatformVersion", EmitDefaultValue = false)]
        public string TargetPlatformVersion { get; set; }

        [DataMember(Name = "error", EmitDefaultValue = false)]
        public string Error { get; set; }
    }
}
