/*
 * Declares the current channel and its download URLs, which EnsureUpToDate refreshes from a
 * channel name and list URL.
 */
using System.Threading.Tasks;

namespace UiPath.Connected.Updater.Shared.Online;

public interface IChannelProvider
{
    public string CurrentChannel { get; }
    string PlatformDefinitionURL { get; }
    string PlatformManifestDownloadRoot { get; }
    string ArtifactDownloadRoot { get; }
    Task EnsureUpToDate(string channelName, string channelsListUrl);
}
