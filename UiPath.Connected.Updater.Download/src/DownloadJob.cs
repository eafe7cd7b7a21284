/*
 * Defines the shared vocabulary of the download jobs: mode, priority and status enums, and a base
 * class holding a job's settings, status and error state. Subclasses set Status as they run and
 * call SetError to record failures. SetError also flags disk-full errors by searching the
 * exception tree.
 */
using System;
using System.Linq;
using System.Threading;

namespace UiPath.Connected.Updater.Download
{
    public enum DownloadMode
    {
        None = 0,

        /// <summary>
        /// Used by both the file-copy and the HTTP jobs.
        /// </summary>
        Direct = 1,

        Bits = 2
    }
    public enum DownloadPriority
    {
        Low,

        Normal,

        High

    }
    public enum DownloadStatus
    {
        None,

        NotStarted,

        Downloading,

        Paused,

        Completed,

        Cancelled,

        Error
    }

    public class DownloadJob
    { 
        /// <summary>
        /// Either HResult, found anywhere in the exception tree, sets DiskFull.
        /// </summary>
        private const int DiskFullHResult = unchecked((int)0x8007_0070); // ERROR_DISK_FULL
        private const int HandleDiskFullHResult = unchecked((int)0x8007_0027); // ERROR_HANDLE_DISK_FULL

        /// <summary>
        /// Set by the subclasses' Start and read for cancellation; the file and web jobs also
        /// dispose and clear it in Complete.
        /// </summary>
        protected CancellationTokenSource _cancellationTokenSource;

        public string ErrorMessage { get; protected set; } = string.Empty;

        public DownloadJob(string productKey, string url, DownloadMode mode, string destinationFilePath, DownloadPriority downloadPriority, IProgress<float> progress)
        {
            ProductKey = productKey;
            URL = url;
            DownloadMode = mode;
            PayloadPath = destinationFilePath;
            Priority = downloadPriority;
            Progress = progress;
        }

        public DownloadMode DownloadMode { get; private set; }

        public string ProductKey { get; private set; }

        public string URL { get; private set; }

        public DownloadStatus Status { get; protected set; }

        public bool DiskFull { get; protected set; }

        public string PayloadPath { get; private set; } = string.Empty;

        public DownloadPriority Priority { get; private set; }

        public IProgress<float> Progress { get; private set; }

        /// <summary>
        /// True once the job has ended, whatever the outcome; PackageDownloader replaces a job in
        /// this state instead of reusing it.
        /// </summary>
        public bool IsFinalState => Status is DownloadStatus.Completed or DownloadStatus.Error or DownloadStatus.Cancelled;

        protected DownloadStatus SetError(string errorMessage)
        {
            ErrorMessage = errorMessage ?? string.Empty;

            Status = DownloadStatus.Error;
            return Status;
        }

        /// <summary>
        /// Records DiskFull before the message, so both reflect the same exception.
        /// </summary>
        protected DownloadStatus SetError(Exception exception)
        {
            DiskFull = IsDiskFull(exception);
            return SetError(DownloadErrorFormatter.Format(exception));
        }

        /// <summary>
        /// Searches every inner exception of an AggregateException. Otherwise it follows the single
        /// InnerException chain until a link carries a disk-full HResult or the chain ends.
        /// </summary>
        private static bool IsDiskFull(Exception exception)
            => exception switch
            {
                null => false,

                AggregateException aggregate => aggregate.InnerExceptions.Any(IsDiskFull),

                _ when exception.HResult == HandleDiskFullHResult
                    || exception.HResult == DiskFullHResult => true,

                _ => IsDiskFull(exception.InnerException)
            };
    }
}
