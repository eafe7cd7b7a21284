/*
 * Lists the installer's process exit codes, with Ok as zero.
 */
namespace UiPath.Connected.Common;

public enum InstallerExitCodes
{
    Ok = 0,
    /// <summary>
    /// This is the only negative code. The numbers are explicit and skip 4.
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
    PackagePathTooLong = 16
}
