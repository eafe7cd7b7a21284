using System.Collections.Generic;

namespace UiPath.Connected.Updater.Api
{
    /// <summary>
    /// Version of a feed and its known products/components — the feed's
    /// declared versions, not what is installed on the machine.
    /// </summary>
    public sealed class ChannelDetails
    {
        /// <summary>
        /// The human-readable platform version the feed claims to
        /// represent. Empty by default.
        /// </summary>
        public string PlatformVersion { get; set; } = string.Empty;

        /// <summary>
        /// Raw DateAdded string from the feed. Not parsed or normalized.
        /// </summary>
        public string DateAdded { get; set; }

        /// <summary>
        /// Defaults to an empty array, so enumeration needs no null check unless a caller assigns
        /// null. DateAdded has no default and may be null.
        /// </summary>
        public IReadOnlyList<InstalledProduct> Products { get; set; } =
            System.Array.Empty<InstalledProduct>();
    }
}
