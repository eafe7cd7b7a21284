/*
 * Declares a factory that turns a URL, destination path, priority and progress sink into a
 * download job.
 */
using System;

namespace UiPath.Connected.Updater.Download.WebDownload
{
    public interface IWebDownloadJobFactory
    {
        IDownloadJob Create(
            string productKey,
            string url,
            string destinationFilePath,
            DownloadPriority downloadPriority,
            IProgress<float> progress);
    }
}
