/*
 * Declares a factory that builds a download job from a local source file path rather than a URL.
 */
using System;

namespace UiPath.Connected.Updater.Download.FileSystem
{
    public interface IFileDownloadJobFactory
    {
        IDownloadJob Create(
            string productKey,
            string sourceFilePath,
            string destinationFilePath,
            DownloadPriority downloadPriority,
            IProgress<float> progress);
    }
}
