/*
 * Keeps at most one download job per product key and chooses which kind of job serves a URL.
 * AddDownloadOrder reuses a running job for the same key and URL. Otherwise it stops and drops the
 * old job, then creates and starts a new one. All list access happens under one lock. Local paths
 * and file URIs are copied, interactive or non-Windows web downloads use HTTP, and other web
 * downloads go through BITS.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using UiPath.Connected.Updater.Download.Background;
using UiPath.Connected.Updater.Download.FileSystem;
using UiPath.Connected.Updater.Download.WebDownload;

namespace UiPath.Connected.Updater.Download;

internal class PackageDownloader : IPackageDownloader
{

    private readonly IFileDownloadJobFactory _fileDownloadJobFactory;

    private readonly IWebDownloadJobFactory _webDownloadJobFactory;

    private readonly IBITSDownloadJobFactory _bitsDownloadJobFactory;

    private object _locker = new object();

    /// <summary>
    /// Finished jobs stay here until a new order for the same key replaces them, so
    /// GetDownloadOrder can return a job in a final state.
    /// </summary>
    private readonly List<IDownloadJob> _downloadJobs = new List<IDownloadJob>();

    public PackageDownloader(
        IFileDownloadJobFactory fileDownloadJobFactory,
        IWebDownloadJobFactory webDownloadJobFactory,
        IBITSDownloadJobFactory bitsDownloadJobFactory)
    {
        this._fileDownloadJobFactory = fileDownloadJobFactory;
        this._webDownloadJobFactory = webDownloadJobFactory;
        this._bitsDownloadJobFactory = bitsDownloadJobFactory;
    }

    public IDownloadOrder AddDownloadOrder(string productKey, 
        string downloadURL,
        string downloadFilePath, 
        bool interactive,
        IProgress<float> progress,
        CancellationTokenSource cancellation)
    {
        lock (_locker)
        {
            var downloadJob = _downloadJobs.FirstOrDefault(j => j.ProductKey == productKey);
            if (downloadJob != null)
            {
                // A same-key order for a different URL, or for a finished job, replaces the old
                // job. Otherwise the running job is returned, and the new path, progress and
                // cancellation are ignored.
                if (downloadURL != downloadJob.URL || downloadJob.IsFinalState)
                {
                    downloadJob.Stop();
                    _downloadJobs.Remove(downloadJob);
                }
                else
                {
                    return downloadJob;
                }
            }

            downloadJob = CreateJob(productKey, downloadURL, downloadFilePath, interactive, progress);

            _downloadJobs.Add(downloadJob);

            // Started inside the lock, so a concurrent order for the same key finds the job
            // already running.
            downloadJob.Start(cancellation);

            return downloadJob;
        }
    }

    public IDownloadOrder AddDownloadOrder(string productKey,
        string downloadURL,
        string downloadFilePath,
        bool interactive,
        CancellationTokenSource cancellation)
    {
        // Passes a null progress reporter.
        return AddDownloadOrder(productKey, downloadURL, downloadFilePath, interactive, null, cancellation); ;
    }

    public IDownloadOrder GetDownloadOrder(string productyKey)
    {
        lock (_locker)
        {
            // Returns null when no job exists for the key.
            return _downloadJobs.FirstOrDefault(j => j.ProductKey == productyKey);
        }
    }

    private IDownloadJob CreateJob(
        string productyKey, 
        string downloadURL,
        string downloadFilePath, bool interactive, IProgress<float> progress)
    {
        // A string that is not a well-formed absolute URI is treated as a local file path and
        // copied.
        if (!Uri.IsWellFormedUriString(downloadURL, UriKind.Absolute))
        {
            return _fileDownloadJobFactory.Create(productyKey, downloadURL, downloadFilePath, DownloadPriority.High, progress);
        }
        else
        {
            var uri = new Uri(downloadURL);

            if (uri.IsFile)
            {
                // A file: URI is copied from its LocalPath.
                return _fileDownloadJobFactory.Create(productyKey, uri.LocalPath, downloadFilePath, DownloadPriority.High, progress);
            }
            else
            {
                // Interactive downloads use HTTP at High priority. BITS serves only
                // non-interactive downloads on Windows, at Normal priority.
                if (interactive)
                {
                    return _webDownloadJobFactory.Create(productyKey, downloadURL, downloadFilePath, DownloadPriority.High, progress);
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    return _bitsDownloadJobFactory.Create(productyKey, downloadURL, downloadFilePath, DownloadPriority.Normal, progress);
                }
                else
                {
                    return _webDownloadJobFactory.Create(productyKey, downloadURL, downloadFilePath, DownloadPriority.High, progress);
                }
            }
        }
    }
}
