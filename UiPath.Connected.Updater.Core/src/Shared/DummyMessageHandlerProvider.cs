/*
 * Implements IMessageHandlerProvider by returning null from both getters, so neither downloads nor
 * JSON requests receive a supplied HTTP message handler.
 */
using System.Net.Http;
using UiPath.Connected.Updater.Download.WebDownload;

namespace UiPath.Connected.Updater.Shared
{
    public class DummyMessageHandlerProvider : IMessageHandlerProvider
    {
        public HttpMessageHandler GetDownloadsHandler()
        {
            return null!;
        }

        public HttpMessageHandler GetJsonRequestHandler()
        {
            return null!;
        }
    }
}
