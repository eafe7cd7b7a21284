/*
 * Declares the data contracts for platform definition JSON: history entries, segments naming an
 * installer and an updater manifest, and the two manifest shapes with their package, installer and
 * updater metadata. Both manifests also carry an OriginalJson string that the contract serializer
 * neither reads nor writes, so it holds only what code assigns to it.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace UiPath.Connected.Updater.Shared.Online.DataModels
{
    [DataContract]
    public class PlatformHistoryEntry
    {
        [DataMember] public string Version { get; set; }
        /// <summary>
        /// EmitDefaultValue = false leaves a null DateAdded out of written JSON instead of writing
        /// null.
        /// </summary>
        [DataMember(EmitDefaultValue = false)] public string DateAdded { get; set; }
    }

    [DataContract]
    public class PlatformDefinitionSegment
    {
        [DataMember(EmitDefaultValue = false)] public string Version { get; set; }
        [DataMember] public string InstallerManifest { get; set; } = string.Empty;
        [DataMember] public string UpdaterManifest { get; set; } = string.Empty;
    }

    [DataContract]
    public class PlatformInstallerManifestJson : IHasJson
    {
        [DataMember] public string Date { get; set; } = string.Empty;
        [DataMember] public List<Package> Packages { get; set; } = new List<Package>();

        [IgnoreDataMember]
        public string OriginalJson { get; set; } = string.Empty;
    }

    [DataContract]
    public class PlatformUpdaterManifestJson : IHasJson
    {
        [DataMember] public string Date { get; set; } = string.Empty;
        [DataMember] public string Version { get; set; } = string.Empty;
        [DataMember] public InstallerMetadata InstallerMetadata { get; set; } = new InstallerMetadata();
        [DataMember] public UpdaterMetadata UpdaterMetadata { get; set; } = new UpdaterMetadata();

        [IgnoreDataMember]
        public string OriginalJson { get; set; } = string.Empty;

        /// <summary>
        /// Both package names are built by Conventions from the metadata fields, so changing Name,
        /// Version or FileExtension changes the resulting file name.
        /// </summary>
        public string GetInstallerPackageName()
        {
            return Conventions.GetFilename(InstallerMetadata.Name, InstallerMetadata.Version);
        }

        public string GetUpdaterPackageName()
        {
            return Conventions.GetUpdaterFilename(UpdaterMetadata.Version, UpdaterMetadata.FileExtension);
        }
    }

    [DataContract]
    public class UpdaterMetadata
    {
        [DataMember] public string Name { get; set; } = string.Empty;
        [DataMember] public string Version { get; set; } = string.Empty;
        [DataMember] public string UncompressedSize { get; set; } = string.Empty;
        [DataMember] public string CompressedSize { get; set; } = string.Empty;
        [DataMember] public string CompressedHash { get; set; } = string.Empty;
        // Defaults to "msi" so a manifest without this field still resolves.
        [DataMember] public string FileExtension { get; set; } = "msi";
        /// <summary>
        /// Under the ShouldSerialize naming pattern that some serializers honour, the extension is
        /// written only when it differs from msi, compared case-insensitively, so 'MSI' is left out
        /// as well.
        /// </summary>
        public bool ShouldSerializeFileExtension()
        {
            return !string.Equals(FileExtension, "msi", System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
