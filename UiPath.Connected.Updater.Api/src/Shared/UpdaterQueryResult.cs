/*
 * Groups several per-field query outcomes into one JSON object, with one QueryFieldResult for each
 * queried updater setting or state.
 */
using System.Runtime.Serialization;

namespace UiPath.Connected.Updater.Shared
{
    [DataContract]
    public class UpdaterQueryResult
    {
        /// <summary>
        /// Each field carries its own ok/value/error, so one field can fail while others succeed; a
        /// field left null is omitted entirely.
        /// </summary>
        [DataMember(Name = "currentChannel", EmitDefaultValue = false)]
        public QueryFieldResult CurrentChannel { get; set; }

        [DataMember(Name = "channels", EmitDefaultValue = false)]
        public QueryFieldResult Channels { get; set; }

        // Deployment feed URL, reported separately from Channels.
        [DataMember(Name = "channelsUri", EmitDefaultValue = false)]
        public QueryFieldResult ChannelsUri { get; set; }

        [DataMember(Name = "updateReadyOrRunning", EmitDefaultValue = false)]
        public QueryFieldResult UpdateReadyOrRunning { get; set; }

        [DataMember(Name = "autoUpdateDisabled", EmitDefaultValue = false)]
        public QueryFieldResult AutoUpdateDisabled { get; set; }

        [DataMember(Name = "channelChangeAllowed", EmitDefaultValue = false)]
        public QueryFieldResult ChannelChangeAllowed { get; set; }
    }
}
