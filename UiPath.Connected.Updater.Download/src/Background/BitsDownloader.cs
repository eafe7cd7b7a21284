/*
 * Wraps the BITS 1.5 COM interfaces to create download jobs, map their states to DownloadStatus,
 * and read progress and error details. No state is kept between calls. Each call opens a new copy
 * manager and finds the job again by GUID, converting between System.Guid and the COM GUID struct
 * in both directions. A job ID returned by CreateJob therefore stays usable across calls.
 */
using System;
using System.Diagnostics;
using BITSReference1_5;

namespace UiPath.Connected.Updater.Download.Background;

public class BitsDownloader : IBitsDownloader
{
    /// <summary>
    /// A transient error carrying either of these two codes is reported as Error instead of being
    /// left for BITS to retry.
    /// </summary>
    private const uint ErrorDiskFull = 0x80070070;
    private const uint UrlNotResolved = 0x80072EE7;
    /// <summary>
    /// Minimum wait, in seconds, before BITS retries after a transient error; it is set only for
    /// high-priority jobs.
    /// </summary>
    private const uint TransientErrorRetryDelaySec = 5;

    public void CancelJob(Guid jobId)
    {
        var bitsJobInterface = GetJob(jobId);
        bitsJobInterface?.Cancel();
    }

    public void CompleteJob(Guid jobId)
    {
        var bitsJobInterface = GetJob(jobId);
        bitsJobInterface?.Complete();
    }

    public Guid CreateJob(string displayName, string sourceUri, string destinationUri, DownloadPriority downloadPriority)
    {
        var bitsAdminManager = new BackgroundCopyManager1_5Class();
        bitsAdminManager.CreateJob(displayName,
            BG_JOB_TYPE.BG_JOB_TYPE_DOWNLOAD,
            out GUID jobGuid,
            out IBackgroundCopyJob bitsJobInterface);

        bitsJobInterface.AddFile(sourceUri, destinationUri);
        // High maps to foreground priority, while Normal and Low both map to BITS high priority.
        bitsJobInterface.SetPriority(downloadPriority == DownloadPriority.High
            ? BG_JOB_PRIORITY.BG_JOB_PRIORITY_FOREGROUND
            : BG_JOB_PRIORITY.BG_JOB_PRIORITY_HIGH);

        if (downloadPriority == DownloadPriority.High)
        {
            bitsJobInterface.SetMinimumRetryDelay(TransientErrorRetryDelaySec);
        }
        
        // BITS creates jobs suspended, so nothing transfers until Resume.
        bitsJobInterface.Resume();

        // Copies the COM GUID field by field into a System.Guid; GetJob performs the inverse
        // conversion.
        return new Guid(jobGuid.Data1, jobGuid.Data2, jobGuid.Data3,
            jobGuid.Data4[0], jobGuid.Data4[1], jobGuid.Data4[2], jobGuid.Data4[3],
            jobGuid.Data4[4], jobGuid.Data4[5], jobGuid.Data4[6], jobGuid.Data4[7]);
    }

    public UiPath.Connected.Updater.Download.DownloadStatus GetDownloadStatus(Guid jobId)
    {
        var downloadJob = GetJob(jobId);
        downloadJob.GetState(out BG_JOB_STATE jobState);

        switch (jobState)
        {
            // BITS keeps retrying jobs in this state, so most codes count as still downloading;
            // only an unresolved URL or a full disk ends the poll as Error.
            case BG_JOB_STATE.BG_JOB_STATE_TRANSIENT_ERROR:
                downloadJob.GetError(out IBackgroundCopyError error);
                error.GetError(out _, out int errorCode);
                var code = (uint)errorCode;
                return code == UrlNotResolved || code == ErrorDiskFull
                    ? UiPath.Connected.Updater.Download.DownloadStatus.Error
                    : UiPath.Connected.Updater.Download.DownloadStatus.Downloading;
            case BG_JOB_STATE.BG_JOB_STATE_SUSPENDED:
                return UiPath.Connected.Updater.Download.DownloadStatus.Paused;
            case BG_JOB_STATE.BG_JOB_STATE_ERROR:
                return UiPath.Connected.Updater.Download.DownloadStatus.Error;
            case BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED:
                return UiPath.Connected.Updater.Download.DownloadStatus.Completed;
            case BG_JOB_STATE.BG_JOB_STATE_CANCELLED:
                return UiPath.Connected.Updater.Download.DownloadStatus.Cancelled;
            // Queued, connecting, transferring and every other unlisted state count as still
            // downloading.
            default:
                return UiPath.Connected.Updater.Download.DownloadStatus.Downloading;
        }
    }

    public string GetErrorMessage(Guid jobId)
    {
        // Any failure is traced and turned into null, which BITSDownloadJob replaces with an empty
        // message.
        try
        {
            var job = GetJob(jobId);
            if (job == null)
            {
                return null;
            }

            job.GetError(out var error);

            if (error == null)
            {
                return null;
            }

            error.GetError(out _, out var errorCode);
            error.GetErrorDescription(0, out var description);

            // When there is no description, the message holds only the code, written as eight
            // uppercase hex digits.
            return string.IsNullOrWhiteSpace(description)
                ? $"BITS download failed with error code 0x{(uint)errorCode:X8}."
                : $"{description} (0x{(uint)errorCode:X8})";
        }
        catch (Exception ex)
        {
            Trace.TraceWarning($"Failed to get error details for BITS job {jobId}: {ex}");
            return null;
        }
    }

    public float GetProgress(Guid jobId)
    {
        try
        {
            var job = GetJob(jobId);
            if (job == null)
            {
                return 0;
            }

            job.GetProgress(out _BG_JOB_PROGRESS progress);
            // The result is a whole percent, truncated: 300 of 1200 bytes gives 30000 / 1200 = 25.
            // A zero total reports 0.
            var downloadedProgress = progress.BytesTotal != 0
                ? (int)((float)progress.BytesTransferred * 100 / progress.BytesTotal)
                : 0;

            // Clamped to 0..100 so the reported value stays a percentage.
            return Math.Max(0, Math.Min(100, downloadedProgress));
        }
        catch (Exception ex)
        {
            Trace.TraceError($"Failed to get progress for BITS job {jobId}: {ex}");
        }

        return 0;
    }

    private IBackgroundCopyJob GetJob(Guid jobId)
    {
        var manager = new BackgroundCopyManager1_5Class();
        // Bytes 0-7 hold Data1, Data2 and Data3, and bytes 8-15 hold Data4, matching the split
        // CreateJob reads back.
        byte[] data = jobId.ToByteArray();
        var jobGuid = new GUID
        {
            Data1 = BitConverter.ToUInt32(data, 0), 
            Data2 = BitConverter.ToUInt16(data, 4), 
            Data3 = BitConverter.ToUInt16(data, 6),
            Data4 = new byte[8]
        };
        Array.Copy(data, 8, jobGuid.Data4, 0, 8);
        manager.GetJob(ref jobGuid, out IBackgroundCopyJob downloadJob);
        return downloadJob;
    }
}
