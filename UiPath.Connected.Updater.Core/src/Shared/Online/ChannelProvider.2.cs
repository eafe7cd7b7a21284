/*
 * Picks the active update channel from a channels list fetched through a cache and exposes that
 * channel's name and download locations as properties. EnsureUpToDate must finish before these
 * properties hold anything but empty strings. Group policy values override both the requested
 * channel name and the artifact download root.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using UiPath.Connected.Updater.Shared.Extensions;
using UiPath.Connected.Updater.Shared.GroupPolicy;
using UiPath.Connected.Updater.Shared.Online.DataModels;

namespace UiPath.Connected.Updater.Shared.Online;

internal class ChannelProvider : IChannelProvider
{
    private readonly IChannelsListCache _channelsListCache;
    private readonly IGroupPolicyService _groupPolicyService;

    /// <summary>
    /// These keep their previous values if EnsureUpToDate throws before assigning them.
    /// </summary>
    public string CurrentChannel { get; private set; } = string.Empty;
    public string PlatformDefinitionURL { get; private set; } = string.Empty;
    public string ArtifactDownloadRoot { get; private set; } = string.Empty;

    public string PlatformManifestDownloadRoot { get; private set; } =
        string.Empty;

    public ChannelProvider(IChannelsListCache channelsListCache, IGroupPolicyService groupPolicyService)
    {
        _channelsListCache = channelsListCache;
        _groupPolicyService = groupPolicyService;
    }

    public async Task EnsureUpToDate(string channelName, string channelsListUrl)
    {
        Trace.WriteLine("ChannelProvider.EnsureUpToDate");
        try
        {
            if (channelsListUrl == null || channelName == null)
            {
                throw new InvalidOperationException("Configuration not defined");
            }

            // GPO policy overrides local settings
            var gpoChannel = _groupPolicyService.GetChannel();
            // A whitespace-only policy value is ignored, so the caller's channel name stands.
            if (!string.IsNullOrWhiteSpace(gpoChannel))
            {
                Trace.WriteLine("GPO policy override applied for Channel: " + gpoChannel);
                channelName = gpoChannel;
            }

            var channels = (await _channelsListCache.GetAsync(channelsListUrl).ConfigureAwait(false)) ?? throw new InvalidOperationException("Invalid channels.json: can't find channels list");
            // The name match is exact and case-sensitive, and with duplicate names the first entry
            // wins.
            var channel = channels.Channels.FirstOrDefault(c => c.Name == channelName) ??
                          throw new InvalidOperationException("Can't find channel " + channelName + " in channels.json");

            CurrentChannel = channel.Name;
            PlatformDefinitionURL = URL.Combine(channels.PlatformDefinitionDownloadRoot, channel.PlatformDefinitionUrl);
            // A missing root becomes an empty string, and one trailing slash is removed.
            ArtifactDownloadRoot = channel.ArtifactDownloadRoot?.TrimTrailSlash() ?? string.Empty;
            PlatformManifestDownloadRoot = channels.PlatformManifestDownloadRoot;
        }
        finally
        {
            // This runs in finally, so the policy download root is applied even when the lookup
            // throws. The exception still propagates afterward.
            var gpoDownloadLocation = _groupPolicyService.GetDownloadRootLocation();
            if (!string.IsNullOrWhiteSpace(gpoDownloadLocation))
            {
                Trace.WriteLine("GPO policy override applied for ArtifactDownloadRoot: " + gpoDownloadLocation);
                ArtifactDownloadRoot = gpoDownloadLocation.TrimTrailSlash();
            }
        }
    }
}
