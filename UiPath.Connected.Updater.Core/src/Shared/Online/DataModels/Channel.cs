/*
 * Data contracts for one channel: its name, where its platform definition and artifacts live, and
 * an optional migration to another channel and channel list, left out of serialized output when
 * unset.
 */
using System.Runtime.Serialization;

namespace UiPath.Connected.Updater.Shared.Online.DataModels;

[DataContract]
public class Channel
{
    [DataMember]
    public string Name { get; set; } = string.Empty;

    [DataMember]
    public string PlatformDefinitionUrl { get; set; } = string.Empty;

    [DataMember]
    public string ArtifactDownloadRoot { get; set; } = string.Empty;

    [DataMember(EmitDefaultValue = false)]
    public ChannelMigration MigrateTo { get; set; }
}

[DataContract]
public class ChannelMigration
{
    [DataMember(EmitDefaultValue = false)]
    public string Channel { get; set; }

    [DataMember(EmitDefaultValue = false)]
    public string ChannelsUrl { get; set; }
}
