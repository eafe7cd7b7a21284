/*
 * Declares the current channel with its definition URL and download roots, which EnsureUpToDate
 * refreshes from an optional channel name and list URL.
 */
namespace UiPath.Connected.Updater.Shared.Online;

public interface IChannelProvider
{
    string CurrentChannel { get; }
    string PlatformDefinitionURL { get; }
    string PlatformManifestDownloadRoot { get; }
    string ArtifactDownloadRoot { get; }

    Task EnsureUpToDate(string? channelName, string? channelsListUrl);
}
