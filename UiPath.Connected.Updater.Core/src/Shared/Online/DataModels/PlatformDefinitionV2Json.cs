using System.Collections.Generic;
using System.Runtime.Serialization;

namespace UiPath.Connected.Updater.Shared.Online.DataModels;

/// <summary>
/// v2 channel-def model. The Format discriminator is stamped
/// alongside Platforms so the reader can disambiguate v1 from v2 payloads.
/// </summary>
[DataContract]
public class PlatformDefinitionV2Json
{
    /// <summary>
    /// Default value of Format, so every v2 instance serializes with its discriminator.
    /// </summary>
    public const string FormatV2 = "v2";

    [DataMember]
    public string Format { get; set; } = FormatV2;

    /// <summary>
    /// No default; a missing segment stays null.
    /// </summary>
    [DataMember]
    public PlatformDefinitionSegment CurrentPlatform { get; set; }

    /// <summary>
    /// No default. If the rollout excludes this installation and this is null, the provider reports
    /// Unavailable.
    /// </summary>
    [DataMember]
    public PlatformDefinitionSegment PreviousPlatform { get; set; }

    /// <summary>
    /// Installable platform history.
    /// Used for GPO max-version resolution / downgrade-offer.
    /// </summary>
    [DataMember]
    public List<PlatformHistoryEntry> Platforms { get; set; } = new List<PlatformHistoryEntry>();

    [DataMember]
    public int RolloutPercentage { get; set; }
}
