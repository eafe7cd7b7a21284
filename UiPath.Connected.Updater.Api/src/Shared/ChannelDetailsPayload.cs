using System.Collections.Generic;
using System.Runtime.Serialization;

namespace UiPath.Connected.Updater.Shared
{
    // camelCase JSON shape for the channel details query. `ok=false` +
    // `error` lets the caller distinguish faults from an ordinary result.
    [DataContract]
    public class ChannelDetailsPayload
    {
        [DataMember(Name = "ok")]
        public bool Ok { get; set; }

        [DataMember(Name = "error", EmitDefaultValue = false)]
        public string Error { get; set; }

        // Versions are omitted when null rather than serialized as null.
        [DataMember(Name = "platformVersion", EmitDefaultValue = false)]
        public string PlatformVersion { get; set; }

        [DataMember(Name = "dateAdded", EmitDefaultValue = false)]
        public string DateAdded { get; set; }

        // "products": [{"name":"…","version":"…"}, …]
        [DataMember(Name = "products", EmitDefaultValue = false)]
        public List<ChannelProductEntry> Products { get; set; }
    }

    // Named product-version pair inside ChannelDetailsPayload. Name and
    // Version default to empty strings.
    [DataContract]
    public class ChannelProductEntry
    {
        /// <summary>
        /// Name and version are always written, even when empty. They start as empty strings rather
        /// than null.
        /// </summary>
        [DataMember(Name = "name")]
        public string Name { get; set; } = string.Empty;

        [DataMember(Name = "version")]
        public string Version { get; set; } = string.Empty;
    }
}
