using System;

namespace UiPath.Connected.Updater.Download.Background
{
    /// <summary>
    /// Is responsible to download in background task using .NET API (BITS)
    /// </summary>
    public interface IBitsDownloader
    {
        /// <summary>
        /// Creates a BITS job for the given source and destination and returns its identifier,
        /// which the other members take.
        /// </summary>
        Guid CreateJob(string displayName, string sourceUri, string destinationUri,
            DownloadPriority downloadPriority);

        /// <summary>
        /// Finalizes the job identified by the guid.
        /// </summary>
        void CompleteJob(Guid jobId);

        void CancelJob(Guid jobId);

        DownloadStatus GetDownloadStatus(Guid jobId);

        string GetErrorMessage(Guid jobId);

        float GetProgress(Guid jobId);
    }

}
