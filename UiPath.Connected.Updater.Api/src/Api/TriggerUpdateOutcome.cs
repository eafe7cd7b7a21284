namespace UiPath.Connected.Updater.Api;

/// <summary>
/// High-level outcome of <c>UpdaterConsoleClient.TriggerUpdateOrThrowAsync</c>.
/// Surfaced on the IPC wire so programmatic callers (Maestro Agent container
/// entrypoints, CI install scripts, orchestrator scripts) can pre-check
/// install progress before invoking <c>triggerUpdate</c>, and interpret the
/// post-response state without parsing message strings.
///
/// Wire-stable: values serialize as their name. New values may be added at
/// the end; existing values must not be renamed or removed. See client-product-DR.md
/// §2.8.7.
/// </summary>
public enum TriggerUpdateOutcome
{
    /// <summary>No trigger attempted (pre-trigger state, or non-trigger response).</summary>
    Unavailable,

    /// <summary>Trigger fired; PA was invoked; healthy-trigger wait completed.</summary>
    Accepted,

    /// <summary>Cache and installed state are identical — no install needed.</summary>
    NothingToUpdate,

    /// <summary>Enterprise policy blocks the update (<c>BlockUpdates</c>).</summary>
    DisallowedByPolicy,

    /// <summary>An install for this update is already in progress; observing.</summary>
    InstallAlreadyInProgress,

    /// <summary>Engine cross-process lock could not be acquired within the budget.</summary>
    Busy,

    /// <summary>The Windows Service was not running; caller must start the service.</summary>
    ServiceNotRunning,

    /// <summary>Generic failure; see the IPC response's <c>Message</c> field for detail.</summary>
    Error,
}
