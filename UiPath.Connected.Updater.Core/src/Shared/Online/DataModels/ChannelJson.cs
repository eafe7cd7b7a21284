/*
 * Data contract for the channel list document: the channels plus download roots for platform
 * manifests and definitions.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace UiPath.Connected.Updater.Shared.Online.DataModels;

[DataContract]
public class ChannelJson
{

    [DataMember]
    public List<Channel> Channels { get; set; } = new List<Channel>();

    [DataMember]
    public string PlatformManifestDownloadRoot { get; set; } = string.Empty;

    [DataMember]
    public string PlatformDefinitionDownloadRoot { get; set; } = string.Empty;
}
