/*
 * Creates a new FileDownloadJob on each call, with the URL slot holding the local source path; the
 * factory keeps no state.
 */
using System;

namespace UiPath.Connected.Updater.Download.FileSystem;

internal class FileDownloadJobFactory : IFileDownloadJobFactory
{
    public IDownloadJob Create(string productKey, string sourceFilePath, string destinationFilePath, DownloadPriority downloadPriority, IProgress<float> progress)
    {
        return new FileDownloadJob(productKey, sourceFilePath, destinationFilePath, downloadPriority, progress);
    }
}
