/*
 * Supplies separate HTTP message handlers, one for JSON requests and one for downloads.
 */
using System.Net.Http;

namespace UiPath.Connected.Updater.Download.WebDownload
{
    public interface IMessageHandlerProvider
    {
        HttpMessageHandler GetJsonRequestHandler();

        HttpMessageHandler GetDownloadsHandler();
    }
}
