/*
 * Declares the update engine's lifecycle (load state, run, pause, resume, stop) and its
 * caller-initiated operations. Each Perform operation except the unattended update returns an
 * integer code.
 */
namespace UiPath.Connected.Updater.Core.Engine;

public interface IEngine
{
    Task Pause();
    Task Resume();

    void LoadState(bool perUser);

    void Run();

    void Stop();
    Task<int> PerformUninstall(bool interactive, string callerId);

    Task<int> PerformChange(bool interactive, string callerId);

    Task<int> PerformInteractiveInstall(string callerId);

    Task<int> PerformSilentInstall(bool restarted);

    /// <summary>
    /// Takes a completion source typed on ExitCodes, separate from the returned task, so the engine
    /// can signal a code independently of that task finishing.
    /// </summary>
    Task PerformUnattendedUpdate(TaskCompletionSource<UiPath.Connected.Updater.Shared.ExitCodes> tcsStarted);

    void RequestManualUpdate();

    Task<UpdateCheckResult> CheckForUpdate();

    bool IsFirstInstallPending();

    Task WaitForLoopFinished { get; }

    bool IsRunning { get; }

    bool IsPaused { get; }

    bool IsBusy { get; }
}

/// <summary>
/// Holds both the target and the current platform, each settable.
/// </summary>
interface IEngineState
{
    public UiPath.Connected.Updater.Core.Platform.IPlatform TargetPlatform { get; set; }
    public UiPath.Connected.Updater.Core.Platform.IPlatform CurrentPlatform { get; set; }
}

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
