using System.Collections.Generic;

namespace UiPath.Connected.Updater.Api
{
    /// <summary>
    /// Read-only updater state returned by a query. A <c>null</c> field means the console could
    /// not answer it (timeout, crash, unreadable JSON, or a per-field failure).
    /// </summary>
    public sealed class UpdaterState
    {
        /// <summary>The effective channel; <c>null</c> when unanswerable.</summary>
        public string CurrentChannel { get; init; }

        /// <summary>The channel names; <c>null</c> when unanswerable.</summary>
        public IReadOnlyList<string> Channels { get; init; }

        /// <summary>The channels source URL; <c>null</c> when unanswerable.</summary>
        public string ChannelsUri { get; init; }

        /// <summary>
        /// Null when the field was unanswered or its value was not a boolean.
        /// </summary>
        public bool? UpdateReadyOrRunning { get; init; }

        /// <summary>
        /// Null when unanswered or not a boolean. IsAutoUpdateDisabled treats null as false.
        /// </summary>
        public bool? AutoUpdateDisabled { get; init; }

        /// <summary>
        /// Null when the field was unanswered or its value was not a boolean.
        /// </summary>
        public bool? ChannelChangeAllowed { get; init; }
    }
}
