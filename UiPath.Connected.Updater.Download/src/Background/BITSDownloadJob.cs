/*
 * Runs one download through the Windows BITS service by way of IBitsDownloader, keeping only the
 * job's GUID between calls. Start creates and starts the BITS job. WaitForCompletion then polls
 * the job's state and progress once a second until the job reaches a final state or the
 * cancellation source fires. Complete and Stop finish or cancel the job by that GUID. Unlike the
 * file and web jobs, cancellation here returns a Cancelled status instead of throwing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace UiPath.Connected.Updater.Download.Background
{
    public class BITSDownloadJob : DownloadJob, IDownloadJob
    {
        private readonly IBitsDownloader _bitsDownloader;

        /// <summary>
        /// Guid.Empty means Start has not run, and WaitForCompletion checks for it before polling.
        /// </summary>
        private Guid _jobId = Guid.Empty;

        public BITSDownloadJob(string productKey, 
            string url,
            string destinationFilePath,
            DownloadPriority downloadPriority,
            IProgress<float> progress,
            IBitsDownloader bitsDownloader)
            : base(productKey, url, DownloadMode.Bits, destinationFilePath, downloadPriority, progress)
        {
            _bitsDownloader = bitsDownloader;
        }

        public void Complete()
        {
            _bitsDownloader.CompleteJob(_jobId);
        }

        public void Start(CancellationTokenSource cancellationTokenSource)
        {
            // A non-null source marks the job as started, so a second Start keeps the first BITS
            // job instead of creating another.
            if (_cancellationTokenSource != null)
            {
                return;
            }

            _cancellationTokenSource = cancellationTokenSource ?? new CancellationTokenSource();
            ErrorMessage = string.Empty;

            _jobId = _bitsDownloader.CreateJob(ProductKey, URL, PayloadPath, Priority);
        }

        public void Stop()
        {
            _bitsDownloader.CancelJob(_jobId);
        }

        public async Task<DownloadStatus> WaitForCompletion()
        {
            if (_jobId == Guid.Empty)
            {
                return SetError("BITS download job was not started.");
            }

            DownloadStatus downloadStatus = DownloadStatus.None;
            while (_cancellationTokenSource == null || !_cancellationTokenSource.IsCancellationRequested)
            {
                downloadStatus = _bitsDownloader.GetDownloadStatus(_jobId);

                var progress = _bitsDownloader.GetProgress(_jobId);
                Progress?.Report(progress);

                // Paused and Downloading keep the loop polling; only these three statuses end it.
                if (downloadStatus == DownloadStatus.Completed || 
                    downloadStatus == DownloadStatus.Cancelled || 
                    downloadStatus == DownloadStatus.Error)
                {
                    Status = downloadStatus;
                    if (Status == DownloadStatus.Error)
                    {
                        ErrorMessage = _bitsDownloader.GetErrorMessage(_jobId) ?? string.Empty;
                    }
                    if (Status == DownloadStatus.Completed)
                    {
                        // BITS keeps the transferred file in temporary form until the job is
                        // completed, so this is what makes the payload appear at PayloadPath.
                        _bitsDownloader.CompleteJob(_jobId);
                        Progress?.Report(100);
                    }
                    return Status;
                }

                // Cancelling during the delay ends the wait, and the loop then reaches the Stop below.
                try
                {
                    await Task.Delay(1000, _cancellationTokenSource?.Token ?? CancellationToken.None);
                }
                catch (OperationCanceledException)
                {
                }
            }

            // Reached only through cancellation, so the BITS job is cancelled as well and the
            // service stops transferring.
            Stop();

            Status = DownloadStatus.Cancelled;
            return Status;
        }
    }
}
