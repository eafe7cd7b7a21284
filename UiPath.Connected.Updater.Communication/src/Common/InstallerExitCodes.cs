/*
 * Defines the integer exit codes an installer process reports, with zero for success, and adds
 * alias names that reuse existing values.
 */
namespace UiPath.Connected.Common
{
    public enum InstallerExitCodes
    {
        Ok = 0,
        /// <summary>
        /// The only negative code, so a failure check written as code &gt; 0 would miss it.
        /// </summary>
        IncorrectParameters = -1,
        InitializeFailed = 1,
        UserCancelled = 2,
        ValidationFailed = 3,
        DownloadDeployFailed = 5,
        InstallFailedAndRollback = 6,
        RollbackFailed = 7,
        GenericError = 8,
        UserPostponedUpgrade = 9,
        IncompatibleProductsSelected = 10,
        CleanupDenied = 11,
        CleanupFailed = 12,
        AsyncDownloadInProgress = 13,
        UpdateReady = 14,
        InsufficientDiskSpace = 15,
        PackagePathTooLong = 16,
        DeferredNobodyPresent = 17,

        // The names the setup communication uses for the same codes.
        Success = Ok,
        /// <summary>
        /// Each alias shares its target's value, so ToString on such a value may return either
        /// name.
        /// </summary>
        Delayed = UserPostponedUpgrade,
        Deferred = AsyncDownloadInProgress,
        WaitingRestart = UpdateReady
    }
}
