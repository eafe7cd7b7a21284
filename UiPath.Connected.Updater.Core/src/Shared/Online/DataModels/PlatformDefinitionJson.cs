/*
 * Version-one platform definition: a rollout percentage with current and previous platform
 * segments, between which the provider chooses.
 */
using System.Runtime.Serialization;

namespace UiPath.Connected.Updater.Shared.Online.DataModels;
[DataContract]
public class PlatformDefinitionJson
{
    [DataMember]
    public int RolloutPercentage { get; set; }

    [DataMember]
    public PlatformDefinitionSegment CurrentPlatform { get; set; } = new PlatformDefinitionSegment();

    [DataMember]
    public PlatformDefinitionSegment PreviousPlatform { get; set; } = new PlatformDefinitionSegment();
}
