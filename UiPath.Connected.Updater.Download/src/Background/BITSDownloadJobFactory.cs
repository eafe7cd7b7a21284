/*
 * Builds BITSDownloadJob instances that all share the one injected IBitsDownloader, passing each
 * caller's product key, URL, destination, priority and progress through unchanged.
 */
using System;

namespace UiPath.Connected.Updater.Download.Background;

internal class BITSDownloadJobFactory : IBITSDownloadJobFactory
{
    private readonly IBitsDownloader _bitsDownloader;

    public BITSDownloadJobFactory(IBitsDownloader bitsDownloader)
    {
        this._bitsDownloader = bitsDownloader;
    }

    public IDownloadJob Create(string productKey, string url, string destinationFilePath, DownloadPriority downloadPriority, IProgress<float> progress)
    {
        return new BITSDownloadJob(productKey, url, destinationFilePath, downloadPriority, progress, _bitsDownloader);
    }
}
