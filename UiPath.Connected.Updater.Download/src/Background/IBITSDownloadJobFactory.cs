using System;

namespace UiPath.Connected.Updater.Download.Background
{
    /// <summary>
    /// Defines factory for BITS download jobs
    /// </summary>
    public interface IBITSDownloadJobFactory
    {
        /// <summary>
        /// Creates a new download
        /// </summary>
        IDownloadJob Create(
            string productKey,
            string url,
            string destinationFilePath,
            DownloadPriority downloadPriority,
            IProgress<float> progress);
    }
}
