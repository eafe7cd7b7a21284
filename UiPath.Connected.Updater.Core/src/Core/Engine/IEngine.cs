/*
 * Declares the update engine's control surface: loop lifecycle through LoadState, Run, Stop, Pause
 * and Resume, plus running, paused and busy flags and one-off operations. The Perform methods and
 * StartGoAheadUpdate return Task<int> result codes. RequestCheckNow and RequestSkipDelay return
 * bool, and WaitForLoopFinished lets callers await the end of the loop.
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
    bool IsRunning { get; }
    bool IsPaused { get; }
    bool IsBusy { get; }
    Task WaitForLoopFinished { get; }
    Task<int> PerformInteractiveInstall(string callerId);
    Task<int> PerformSilentInstall(bool restarted);
    Task<int> PerformSyncUpgrade(bool notifyResult);
    Task<int> StartGoAheadUpdate();
    void RequestManualUpdate();
    bool RequestCheckNow();
    bool RequestSkipDelay();
    Task<UpdateCheckResult> CheckForUpdate();
    bool IsFirstInstallPending();
}
