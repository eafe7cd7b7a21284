using System.Diagnostics;
using UiPath.Connected.Updater.Shared.Online.DataModels;

namespace UiPath.Connected.Updater.Shared.Online;

/// <summary>
/// Keeps the channels list of each URL once fetched, until InvalidateAsync. A failed fetch is logged, answers null
/// (which every caller reads as "no list") and is not kept.
/// </summary>
internal sealed class ChannelsListCache : IChannelsListCache
{
    private readonly Func<IOnlineClient> _onlineClientFactory;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private readonly Dictionary<string, ChannelJson> _lists = new();

    public ChannelsListCache(Func<IOnlineClient> onlineClientFactory)
    {
        _onlineClientFactory = onlineClientFactory;
    }

    public async Task<ChannelJson> GetAsync(string url)
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!_lists.TryGetValue(url, out var list))
            {
                list = await _onlineClientFactory().GetJsonResponse<ChannelJson>(url).ConfigureAwait(false);
                _lists[url] = list;
            }
            return list;
        }
        catch (Exception e)
        {
            Trace.TraceWarning($"Could not read the channels list at '{Core.ChannelsUrlRedaction.Redact(url)}': {e.Message}");
            return null;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task InvalidateAsync()
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            _lists.Clear();
        }
        finally
        {
            _lock.Release();
        }
    }
}
