/*
 * Outcome enums for update checks, installed-products cache state and update triggers. Each puts
 * Unavailable or Unknown at zero, so a default value reads as no result.
 */
namespace UiPath.Connected.Updater.Api;

public enum CheckForUpdateOutcome
{
    Unavailable = 0,
    UpdateAvailable = 1,
    UpToDate = 2,
    DisallowedByPolicy = 3,
    NoPlatformInstalled = 4,
    SignatureValidationFailed = 5,
    ServiceNotRunning = 6,
    Error = 7
}

public enum ProductsCacheState
{
    Unknown = 0,
    Ok = 1,
    Missing = 2,
    Unreadable = 3
}

public enum TriggerUpdateOutcome
{
    Unavailable = 0,
    Accepted = 1,
    NothingToUpdate = 2,
    DisallowedByPolicy = 3,
    InstallAlreadyInProgress = 4,
    Busy = 5,
    ServiceNotRunning = 6,
    Error = 7
}
