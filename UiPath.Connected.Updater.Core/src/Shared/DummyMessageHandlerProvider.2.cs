/*
 * Implements IMessageHandlerProvider by returning null for both the downloads handler and the JSON
 * request handler, so callers get no custom handler.
 */
using System.Net.Http;
using UiPath.Connected.Updater.Download.WebDownload;

namespace UiPath.Connected.Updater.Shared
{
    public class DummyMessageHandlerProvider : IMessageHandlerProvider
    {
        public HttpMessageHandler GetDownloadsHandler()
        {
            return null;
        }

        public HttpMessageHandler GetJsonRequestHandler()
        {
            return null;
        }
    }
}
