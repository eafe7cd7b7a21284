/*
 * Declares asynchronous channel-list retrieval by URL, plus cache invalidation.
 */
using UiPath.Connected.Updater.Shared.Online.DataModels;

namespace UiPath.Connected.Updater.Shared.Online;

public interface IChannelsListCache
{
    Task<ChannelJson> GetAsync(string url);
    Task InvalidateAsync();
}
