using System.Threading.Tasks;

namespace UiPath.Connected.Updater.Download
{
    /// <summary>
    /// File download order contract
    /// </summary>
    public interface IDownloadOrder
    {
        /// <summary>
        /// Product key to identify the way to download the package
        /// </summary>
        string ProductKey { get; }

        /// <summary>
        /// URL from where we should get the file
        /// </summary>
        string URL { get; }

        /// <summary>
        /// Downloading status report
        /// </summary>
        DownloadStatus Status { get; }

        /// <summary>
        /// Error message
        /// </summary>
        string ErrorMessage { get; }

        /// <summary>
        /// If it's true, DownloadService was not able to download file because NoSpace left on device
        /// </summary>
        bool DiskFull { get; }

        /// <summary>
        /// The download priority expected by this job
        /// </summary>
        DownloadPriority Priority { get; }

        /// <summary>
        /// Path where the file resides after download.
        /// </summary>
        string PayloadPath { get; }

        /// <summary>
        /// Receives the download progress reports
        /// </summary>
        System.IProgress<float> Progress { get; }

        /// <summary>
        /// Returns a task that you can follow to know when the download has completed.
        /// </summary>
        Task<DownloadStatus> WaitForCompletion();

        /// <summary>
        /// Return true when download job is in a final state
        /// </summary>
        bool IsFinalState { get; }
    }
}
