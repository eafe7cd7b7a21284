/*
 * Resolves which update channel is active from a channels list fetched through a cache, and
 * exposes that channel's definition URL, artifact root and manifest root as properties. Group
 * policy can override both the channel name and the artifact download root. The properties stay
 * empty strings until EnsureUpToDate succeeds. The policy root is applied in a finally block, so
 * it wins over the channel's own root and still applies when resolution throws.
 */
using System.Diagnostics;
using UiPath.Connected.Updater.Shared.Extensions;
using UiPath.Connected.Updater.Shared.GroupPolicy;
using UiPath.Connected.Updater.Shared.Online.DataModels;

namespace UiPath.Connected.Updater.Shared.Online
{
    internal class ChannelProvider : IChannelProvider
    {
        private readonly IChannelsListCache _channelsListCache;
        private readonly IGroupPolicyService _groupPolicyService;

        public string CurrentChannel { get; private set; } = string.Empty;
        public string PlatformDefinitionURL { get; private set; } = string.Empty;
        public string ArtifactDownloadRoot { get; private set; } = string.Empty;
        public string PlatformManifestDownloadRoot { get; private set; } = string.Empty;

        public ChannelProvider(IChannelsListCache channelsListCache, IGroupPolicyService groupPolicyService)
        {
            _channelsListCache = channelsListCache;
            _groupPolicyService = groupPolicyService;
        }

        /// <summary>
        /// Throws InvalidOperationException when either argument is null, the list can't be loaded
        /// or no channel matches. A throw before the assignments leaves the previous property
        /// values in place.
        /// </summary>
        public async Task EnsureUpToDate(string? channelName, string? channelsListUrl)
        {
            Trace.WriteLine("ChannelProvider.EnsureUpToDate");

            ApplyGpoDownloadRoot();
            try
            {
                if (channelsListUrl == null || channelName == null)
                {
                    throw new InvalidOperationException("Configuration not defined");
                }

                // A non-blank policy channel replaces the caller's name. The null check above
                // still runs first, so a null channelName throws even when a policy channel
                // exists.
                string? gpoOverride = _groupPolicyService.GetChannel();
                if(!string.IsNullOrWhiteSpace(gpoOverride))
                {
                    Trace.WriteLine("GPO policy override applied for Channel: " + gpoOverride);
                    channelName = gpoOverride;
                }

                ChannelJson? channelsList = await _channelsListCache.GetAsync(channelsListUrl).ConfigureAwait(false)
                                            ?? throw new InvalidOperationException("Invalid channels.json: can't find channels list");

                // Names are compared with exact, case-sensitive equality, and the first entry with
                // a matching name is used.
                var currentChannel = channelsList.Channels.FirstOrDefault(c => c.Name == channelName)
                                     ?? throw new InvalidOperationException($"Can't find channel {channelName} in channels.json");

                CurrentChannel = currentChannel.Name;
                PlatformDefinitionURL = URL.Combine(channelsList.PlatformDefinitionDownloadRoot, currentChannel.PlatformDefinitionUrl);
                var well = currentChannel.ArtifactDownloadRoot;
                var trimmedWell = well?.TrimTrailSlash();

                // A channel entry with no artifact root yields an empty string rather than null.
                ArtifactDownloadRoot = trimmedWell ?? string.Empty;
                PlatformManifestDownloadRoot = channelsList.PlatformManifestDownloadRoot;
            }
            finally
            {
                // Runs last, so a policy root overwrites the value set just above.
                ApplyGpoDownloadRoot();
            }
        }

        private void ApplyGpoDownloadRoot()
        {
            string? gpoRoot = _groupPolicyService.GetDownloadRootLocation();
            if (!string.IsNullOrWhiteSpace(gpoRoot))
            {
                Trace.WriteLine("GPO policy override applied for ArtifactDownloadRoot: " + gpoRoot);
                ArtifactDownloadRoot = gpoRoot.TrimTrailSlash();
            }
        }
    }
}
