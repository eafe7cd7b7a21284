/*
 * Outcome of querying one field: Ok is always serialized, while a null value or error is left out
 * of the JSON.
 */
using System.Runtime.Serialization;

namespace UiPath.Connected.Updater.Shared
{
    [DataContract]
    public class QueryFieldResult
    {
        [DataMember(Name = "ok")]
        public bool Ok { get; set; }

        [DataMember(Name = "value", EmitDefaultValue = false)]
        public string Value { get; set; }

        [DataMember(Name = "error", EmitDefaultValue = false)]
        public string Error { get; set; }
    }
}
