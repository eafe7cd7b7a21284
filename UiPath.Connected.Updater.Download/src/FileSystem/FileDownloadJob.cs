/*
 * Copies a local file to the payload path as a download job. Start arms a cancellation source.
 * WaitForCompletion starts the copy on its first call and hands the same task to every later
 * caller. Complete and Stop cancel and drop the source so that Start can run again. Cancellation
 * sets Cancelled and rethrows; other copy failures become an Error status.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using UiPath.Connected.Updater.Download.Extensions;

namespace UiPath.Connected.Updater.Download.FileSystem;

public class FileDownloadJob : DownloadJob, IDownloadJob
{

    /// <summary>
    /// Guards the cancellation source and the cached completion task.
    /// </summary>
    private object _syncRoot = new object();

    private Task<DownloadStatus> _completionTask;

    public FileDownloadJob(string productKey, 
        string sourceFilePath, 
        string destinationFilePath, 
        DownloadPriority downloadPriority,
        IProgress<float> progress)
        : base(productKey, sourceFilePath, DownloadMode.Direct, destinationFilePath, downloadPriority, progress)
    {}

    public void Complete()
    {
        lock (_syncRoot)
        {
            if (_cancellationTokenSource is not null && !_cancellationTokenSource.IsCancellationRequested)
            {
                _cancellationTokenSource.Cancel();
            }
            // The job owns the source from here on, even when the caller passed it to Start.
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;
        }
    }

    public void Start(CancellationTokenSource cancellationTokenSource)
    {
        if (_cancellationTokenSource != null)
        {
            return;
        }

        _cancellationTokenSource = cancellationTokenSource ?? new CancellationTokenSource();
        // Clearing the cached task makes a restarted job copy again instead of returning the old
        // result.
        _completionTask = null;
        ErrorMessage = string.Empty;
    }

    public void Stop()
    {
        Complete();
    }

    public virtual Task<DownloadStatus> WaitForCompletion()
    {
        lock (_syncRoot)
        {
            // Concurrent waiters share one copy instead of each starting their own.
            return _completionTask ??= RunDownload();
        }
    }

    private async Task<DownloadStatus> RunDownload()
    {
        if (!File.Exists(URL))
        {
            return SetError("Source file does not exist: " + URL);
        }

        // These steps sit before the try, so an exception thrown here reaches the awaiting caller
        // instead of becoming an Error status.
        FileInfo destinationFileInfo = new FileInfo(PayloadPath);
        if (!destinationFileInfo.Directory.Exists)
        {
            destinationFileInfo.Directory.Create();
        }

        FileInfo sourceFileInfo = new FileInfo(URL);
        var contentLength = sourceFileInfo.Length;

        try
        {
            using var sourceStream = File.Open(URL, FileMode.Open, FileAccess.Read);
            using var destinationStream = File.Create(PayloadPath);

            int bytesRead = 0;
            long totalBytesRead = 0;
            var buffer = new byte[81920];
            // Read once, still under WaitForCompletion's lock: Complete on another thread sets the
            // field to null while the copy runs.
            var cancellationToken = _cancellationTokenSource.Token;
            while ((bytesRead = await sourceStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
            {
                await destinationStream.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                totalBytesRead += bytesRead;

                // Integer percent of the source length: 163840 of 327680 bytes gives 50. An empty
                // source never enters the loop, so the zero length is never divided by.
                Progress?.Report((float)(totalBytesRead * 100 / contentLength));
            }

            Progress?.Report(100);
            Status = DownloadStatus.Completed;
        }
        catch(OperationCanceledException)
        {
            Status = DownloadStatus.Cancelled;
            throw;
        }
        catch (Exception ex)
        {
            return SetError(ex);
        }

        return Status;
    }
}
