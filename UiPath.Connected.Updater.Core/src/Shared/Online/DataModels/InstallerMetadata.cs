/*
 * Data contract describing one installer by name and version, its uncompressed and compressed
 * sizes, and its compressed hash, all held as strings.
 */
using System.Runtime.Serialization;

namespace UiPath.Connected.Updater.Shared.Online.DataModels;
[DataContract]
public class InstallerMetadata
{
    [DataMember]
    public string Name
    {
        get; set;
    } = string.Empty;

    [DataMember]
    public string Version { get; set; } = string.Empty;

    [DataMember]
    public string UncompressedSize { get; set; } = string.Empty;

    [DataMember]
    public string CompressedSize { get; set; } = string.Empty;

    [DataMember]
    public string CompressedHash { get; set; } = string.Empty;
}
