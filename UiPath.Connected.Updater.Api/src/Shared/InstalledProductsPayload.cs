/*
 * Data contracts for the installed-products query JSON: an optional platform version, a schema
 * version, an optional cache-state string and a list of name/version entries. Members left null
 * are omitted from the output.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace UiPath.Connected.Updater.Shared
{
    // camelCase JSON shape for the installed products query.
    [DataContract]
    public class InstalledProductsPayload
    {
        [DataMember(Name = "platformVersion", EmitDefaultValue = false)]
        public string PlatformVersion { get; set; }

        /// <summary>
        /// Defaults to 1 and has no EmitDefaultValue=false, so it is always written, even at its
        /// default.
        /// </summary>
        [DataMember(Name = "schemaVersion")]
        public int SchemaVersion { get; set; } = 1;

        // catalog-loaded | catalog-unavailable | none. Optional on the wire.
        [DataMember(Name = "productsCacheState", EmitDefaultValue = false)]
        public string ProductsCacheState { get; set; }

        [DataMember(Name = "products", EmitDefaultValue = false)]
        public List<InstalledProductEntry> Products { get; set; }
    }

    // Named installed-product version inside InstalledProductsPayload.
    [DataContract]
    public class InstalledProductEntry
    {
        /// <summary>
        /// A null name or version is dropped from the entry's JSON object rather than written as
        /// null.
        /// </summary>
        [DataMember(Name = "name", EmitDefaultValue = false)]
        public string Name { get; set; }

        [DataMember(Name = "version", EmitDefaultValue = false)]
        public string Version { get; set; }
    }
}
