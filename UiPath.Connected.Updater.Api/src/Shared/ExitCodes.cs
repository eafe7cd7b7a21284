namespace UiPath.Connected.Updater.Shared;

public enum ExitCodes
{
    OK = 0,
    ERROR = 1,
    ERROR_WINDOWS_SERVICE_NOT_RUNNING = 2,
    ENGINE_BUSY = 32,
    ENGINE_BUSY_INSTALL = 34,
    UPDATE_UPDATER = 48,

    // Codes 64..72 report the outcome of the structured status verbs.
    STATUS_ERROR = 64,
    STATUS_NO_PLATFORM_INSTALLED = 65,
    STATUS_NO_PLATFORM_AVAILABLE = 66,
    STATUS_PLATFORM_NOT_READY = 67,
    STATUS_UPDATE_READY_OR_RUNNING = 68,
    STATUS_SIGNATURE_VALIDATION_FAILED = 69,
    STATUS_AUTO_UPDATE_DISABLED = 70,
    STATUS_UP_TO_DATE = 71,
    STATUS_UPDATE_DISALLOWED_BY_POLICY = 72,

    // The names the command layer and the CLIs use for the same codes.
    Success = OK,
    NoError = OK,
    NO_ERROR = OK,
    Error = ERROR,
    ProcessFailure = ERROR,
    EngineBusy = ENGINE_BUSY,
    E_UPDATE_ONGOING = ENGINE_BUSY_INSTALL,
    UpdateReadyOrRunning = STATUS_UPDATE_READY_OR_RUNNING,
    AutoUpdateDisabled = STATUS_AUTO_UPDATE_DISABLED
}
