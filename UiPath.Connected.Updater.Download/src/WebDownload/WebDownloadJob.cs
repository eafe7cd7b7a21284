/*
 * Downloads a URL over HTTP into the payload path, with retries and a per-read stall timeout.
 * Start creates the HttpClient and a Polly retry pipeline. WaitForCompletion runs the download
 * once and shares that task with every later caller. Complete and Stop cancel the source and
 * dispose the client so that Start can run again. Each attempt rewrites the file from scratch and
 * checks the byte count against Content-Length. Cancellation sets Cancelled and rethrows, and a
 * final failure becomes an Error status.
 */
using Polly;
using Polly.Retry;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UiPath.Connected.Updater.Download.WebDownload;

public class WebDownloadJob : DownloadJob, IDownloadJob
{
    /// <summary>
    /// Longest wait for a single read from the response stream before the attempt fails with a
    /// TimeoutException.
    /// </summary>
    internal TimeSpan ReadTimeout { get; set; } = TimeSpan.FromSeconds(30);

    private object _syncRoot = new object();

    /// <summary>
    /// Retries come after the first try, so there are six attempts in all.
    /// </summary>
    private const int MaxRetryAttempts = 5;

    private readonly IMessageHandlerProvider _messageHandlerProvider;

    /// <summary>
    /// A non-null value means the job is started; Start and Complete both use it as that flag.
    /// </summary>
    private HttpClient _downloadClient;

    private ResiliencePipeline _retryPipeline;

    private Task<DownloadStatus> _completionTask;

    public WebDownloadJob(
        IMessageHandlerProvider messageHandlerProvider,
        string productKey,
        string url,
        string destinationFilePath,
        DownloadPriority downloadPriority,
        IProgress<float> progress)
        : base(productKey, url, DownloadMode.Direct, destinationFilePath, downloadPriority, progress)
    {
        _messageHandlerProvider = messageHandlerProvider;
    }

    public void Complete()
    {
        lock (_syncRoot)
        {
            // The job was never started or is already completed, so there is nothing to release.
            if (_downloadClient is null)
            {
                return;
            }

            if (_cancellationTokenSource is not null && !_cancellationTokenSource.IsCancellationRequested)
            {
                _cancellationTokenSource.Cancel();
            }
            // The job owns the source from here on, even when it came from the caller.
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;

            _downloadClient.Dispose();
            _downloadClient = null;
        }
    }

    public void Start(CancellationTokenSource cancellation)
    {
        if (_downloadClient != null)
        {
            return;
        }

        _cancellationTokenSource = cancellation ?? new CancellationTokenSource();
        _completionTask = null;
        ErrorMessage = string.Empty;

        var messageHandler = _messageHandlerProvider.GetDownloadsHandler();

        _downloadClient = messageHandler is null
            ? new HttpClient()
            : new HttpClient(messageHandler);

        // Timeout for each request sent through this client, taken from DownloadConstants.
        _downloadClient.Timeout = TimeSpan.FromSeconds(DownloadConstants.DefaultTimeoutInSeconds);

        // Polly's default predicate retries every exception except OperationCanceledException.
        // Read timeouts and incomplete downloads are therefore retried, while cancellation is not.
        // Base delays double from 5 seconds (5, 10, 20, 40, 80) before jitter varies them.
        var options = new RetryStrategyOptions
        {
            MaxRetryAttempts = MaxRetryAttempts,
            BackoffType = DelayBackoffType.Exponential,
            Delay = TimeSpan.FromSeconds(5),
            UseJitter = true,
            OnRetry = args =>
            {
                // AttemptNumber counts from zero, so this logs the number of the failed attempt
                // out of the six in all.
                Trace.TraceWarning($"Download failed for {URL}, attempt {args.AttemptNumber + 1} of {MaxRetryAttempts + 1}."
                                 + $"\nException: {DownloadErrorFormatter.Format(args.Outcome.Exception)}."
                                 + $" Retrying after {args.RetryDelay}...");
                return ValueTask.CompletedTask;
            }
        };

        _retryPipeline = new ResiliencePipelineBuilder().AddRetry(options).Build();
    }

    public void Stop()
    {
        Complete();
    }

    public Task<DownloadStatus> WaitForCompletion()
    {
        lock (_syncRoot)
        {
            // Called before Start or after Complete, this is reported as Error rather than thrown.
            if (_downloadClient is null || _retryPipeline is null)
            {
                return Task.FromResult(SetError("Download job was not started."));
            }

            return _completionTask ??= RunDownload();
        }
    }

    private async Task<DownloadStatus> RunDownload()
    {
        // Read once: Complete on another thread sets the field to null while the download runs.
        var cancellationToken = _cancellationTokenSource.Token;
        try
        {
            // The pipeline gets CancellationToken.None while the callback uses the job's token. A
            // cancel during a wait between attempts therefore takes effect when the next attempt
            // sends its request.
            return await _retryPipeline.ExecuteAsync(async token =>
            {
                // Each attempt restarts progress at 0, since File.Create below truncates any
                // partial file.
                Progress?.Report(0);

                // ResponseHeadersRead returns once the headers arrive, so the body is streamed
                // rather than buffered in memory.
                using var httpResponse = await _downloadClient.GetAsync(
                    URL,
                    HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken);
                httpResponse.EnsureSuccessStatusCode();

                var contentLength = httpResponse.Content.Headers.ContentLength;
                using var downloadStream = await httpResponse.Content.ReadAsStreamAsync();
                using var destinationStream = File.Create(PayloadPath);

                long totalBytesRead = 0;
                var buffer = new byte[81920];
                while (true)
                {
                    int read;
                    // A fresh linked source per read lets a timeout cancel just this read and its
                    // timer, while the job's token still cancels both.
                    using (var readCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                    {
                        var readTask = downloadStream.ReadAsync(buffer, 0, buffer.Length, readCancellation.Token);
                        var timeoutTask = Task.Delay(ReadTimeout, readCancellation.Token);
                        if (await Task.WhenAny(readTask, timeoutTask) != readTask)
                        {
                            readCancellation.Cancel();
                            // Observes the abandoned read's exception so it is not left
                            // unobserved.
                            _ = readTask.ContinueWith(t => t.Exception,
                                CancellationToken.None,
                                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
                                TaskScheduler.Default);
                            // A job cancellation surfaces as OperationCanceledException, which is
                            // not retried; a true stall throws TimeoutException, which is.
                            cancellationToken.ThrowIfCancellationRequested();
                            throw new TimeoutException($"Read operation timed out after {ReadTimeout.TotalSeconds} seconds.");
                        }
                        // The read finished first, and cancelling here stops the timer that is no
                        // longer needed.
                        readCancellation.Cancel();
                        read = await readTask;
                    }
                    if (read == 0)
                    {
                        break;
                    }

                    await destinationStream.WriteAsync(buffer, 0, read, cancellationToken);
                    totalBytesRead += read;
                    if (contentLength != null)
                    {
                        // Integer percent: 512 of 2048 bytes gives 51200 / 2048 = 25. Without
                        // Content-Length, no progress is reported until the final 100.
                        Progress?.Report((float)(totalBytesRead * 100 / contentLength.Value));
                    }
                }

                // A stream that ends short of Content-Length throws IOException, which the
                // pipeline retries.
                if (contentLength != null && totalBytesRead != contentLength.Value)
                {
                    throw new IOException(
                        $"Incomplete download: received {totalBytesRead} of {contentLength.Value} bytes from {URL}.");
                }

                Progress?.Report(100);
                Status = DownloadStatus.Completed;
                return Status;
            }, CancellationToken.None);
        }
        catch (Exception ex) when (ex is TaskCanceledException || ex is OperationCanceledException)
        {
            // Cancellation marks the job Cancelled and rethrows to the awaiting caller.
            Status = DownloadStatus.Cancelled;
            throw;
        }
        catch (Exception ex)
        {
            // Reached after the last attempt fails; SetError records the formatted exception chain
            // and DiskFull.
            return SetError(ex);
        }
    }
}
