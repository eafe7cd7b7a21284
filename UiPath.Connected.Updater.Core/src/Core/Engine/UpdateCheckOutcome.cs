namespace UiPath.Connected.Updater.Core.Engine;

// Coarse outcome of a manual `status check` run.
public enum UpdateCheckOutcome
{
    UpdateAvailable,
    UpToDate,
    NoPlatformInstalled,
    PolicyCapped,
    SignatureValidationFailed,
    VersionComparisonFailed,
    Failed,
    EngineBusy
}
