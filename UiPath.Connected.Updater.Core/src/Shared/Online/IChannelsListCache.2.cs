using UiPath.Connected.Updater.Shared.Online.DataModels;

namespace UiPath.Connected.Updater.Shared.Online;

/// <summary>
/// Cache of the channels list catalog.
/// </summary>
public interface IChannelsListCache
{
    /// <summary>
    /// Returns the cached catalog for the URL; InvalidateAsync forces the next call to download it
    /// again.
    /// </summary>
    Task<ChannelJson> GetAsync(string url);

    Task InvalidateAsync();
}
