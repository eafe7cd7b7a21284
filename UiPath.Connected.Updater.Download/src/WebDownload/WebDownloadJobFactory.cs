using System;

namespace UiPath.Connected.Updater.Download.WebDownload;

internal class WebDownloadJobFactory : IWebDownloadJobFactory
{
    private readonly IMessageHandlerProvider _messageHandlerProvider;

    public WebDownloadJobFactory(IMessageHandlerProvider messageHandlerProvider)
    {
        this._messageHandlerProvider = messageHandlerProvider;
    }

    public IDownloadJob Create(string productKey, string url, string destinationFilePath, DownloadPriority downloadPriority, IProgress<float> progress)
    {
        return new WebDownloadJob(
            _messageHandlerProvider,
            productKey,
            url,
            destinationFilePath,
            downloadPriority,
            progress);
    }
}
