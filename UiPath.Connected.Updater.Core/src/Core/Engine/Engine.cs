using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using UiPath.Connected.Updater.Client.Telemetry;
using UiPath.Connected.Updater.Core.ApplicationConstants;
using UiPath.Connected.Updater.Core.Command;
using UiPath.Connected.Updater.Core.Delay;
using UiPath.Connected.Updater.Core.Online;
using UiPath.Connected.Updater.Core.Platform;
using UiPath.Connected.Updater.Core.StateManagement;
using UiPath.Connected.Updater.Core.Versioning;
using UiPath.Connected.Updater.Core.Time;
using UiPath.Connected.Updater.Core.Engine.Polling;
using UiPath.Connected.Updater.Shared;
using UiPath.Connected.Updater.Shared.GroupPolicy;
using UiPath.Connected.Updater.Shared.Online;

namespace UiPath.Connected.Updater.Core.Engine;

internal class Engine : IEngine
{
    private static readonly TimeSpan PeriodicHeartbeatInterval = TimeSpan.FromHours(6);
    /// <summary>
    /// This is the state key holding the first-install caller id across an Updater self-update
    /// restart.
    /// </summary>
    private const string ENGINE_FIRST_INSTALL_CALLERID = "ENGINE_FIRST_INSTALL_CALLERID";

    // The lifecycle state machine lives in EngineLoop. The engine keeps the business logic:
    // update checks, install planning, channel handling and persistence.
    private readonly EngineLoop _loop;
    // True once a pass attempted an install; gates the one extra immediate pass that finishes
    // the pending update, and lets the heartbeat skip a pass that followed one.
    private bool _lastIterationStartedAttempt;
    private readonly IUpdateChecker _updateChecker;
    private readonly IPlatformRepository _platformStorage;
    private readonly ICommandListener _commandListener;
    private readonly IDelayCoordinator _delayCoordinator;
    private readonly IMsiRetryCooldown _msiRetryCooldown;
    private readonly IFailedInstallRollback _failedInstallRollback;
    private readonly ITelemetry _telemetry;
    private readonly IStateManager _stateManager;
    private readonly IPlatformService _platformService;
    private readonly IConfigurationProvider _configurationProvider;
    private readonly IChannelProvider _channelProvider;
    private readonly IEngineState _engineState;
    private readonly ICoreHostConstants _coreHostConstants;
    private readonly IGroupPolicyService _groupPolicyService;
    private readonly ITimeProvider _timeProvider;
    private readonly ILastUpdateErrorStore _lastUpdateErrorStore;
    private readonly ILogger _logger;
    private readonly IChannelMigrationService _channelMigration;
    private readonly IChannelsListCache _channelsListCache;
    private readonly IChangeSessionWindow _changeSessionWindow;
    private readonly IInstallTreeProbe _installTreeProbe;
    // Latches the no-install-tree report across passes: the pass-start probe logs/counters once,
    // not on every poll while the folder stays gone.
    private bool _installTreeMissingReported;

    // PerformSyncUpgrade retries RunSyncPass while the engine is busy, polling at
    // SyncBusyPollInterval and capped by SyncBusyWaitLimit.
    internal TimeSpan SyncBusyWaitLimit { get; set; } = TimeSpan.FromMinutes(5);
    internal TimeSpan SyncBusyPollInterval { get; set; } = TimeSpan.FromSeconds(1);

    // Cap on the channel refresh PerformUninstall awaits, so the uninstall does not queue
    // behind a slow refresh.
    internal TimeSpan UninstallRefreshLimit { get; set; } = TimeSpan.FromSeconds(10);

    // Whether the next loop pass is the first of the run; it then always gets a heartbeat.
    private bool _isFirstIteration = true;
    private DateTime _lastHeartbeatAtUtc = DateTime.MinValue;

    public Engine(IUpdateChecker updateChecker, IPollingGenerator pollingGenerator, IPlatformRepository platformStorage, ICommandListener commandListener, IDelayCoordinator delayCoordinator, IMsiRetryCooldown msiRetryCooldown, IFailedInstallRollback failedInstallRollback, ITelemetry telemetry, IStateManager stateManager, IPlatformService platformService, IConfigurationProvider configurationProvider, IChannelProvider channelProvider, IEngineState engineState, ICoreHostConstants coreHostConstants, IGroupPolicyService groupPolicyService, ITimeProvider timeProvider, ILastUpdateErrorStore lastUpdateErrorStore, ILogger<Engine> logger, IChannelMigrationService channelMigration, IChannelsListCache channelsListCache, IChangeSessionWindow? changeSessionWindow = null, IInstallTreeProbe? installTreeProbe = null)
    {
        #region 1. Init

        _updateChecker = updateChecker;
        _platformStorage = platformStorage;
        _commandListener = commandListener;
        _delayCoordinator = delayCoordinator;
        _msiRetryCooldown = msiRetryCooldown;
        _failedInstallRollback = failedInstallRollback;
        _telemetry = telemetry;
        _configurationProvider = configurationProvider;
        _channelProvider = channelProvider;
        _stateManager = stateManager;
        _platformService = platformService;
        _engineState = engineState;
        _coreHostConstants = coreHostConstants;
        _groupPolicyService = groupPolicyService;
        _timeProvider = timeProvider;
        _lastUpdateErrorStore = lastUpdateErrorStore;
        _logger = logger;
        _channelMigration = channelMigration;
        _channelsListCache = channelsListCache;
        // When no implementation is passed, it defaults to ChangeSessionWindow and
        // NoInstallTreeProbe.
        _changeSessionWindow = changeSessionWindow ?? new ChangeSessionWindow();
        _installTreeProbe = installTreeProbe ?? new NoInstallTreeProbe();
        // The loop calls back into LoadStateCore and RunLoopPass, so it owns when they run.
        _loop = new EngineLoop(engineState, pollingGenerator, delayCoordinator, msiRetryCooldown, logger, LoadStateCore, RunLoopPass);

        #endregion
    }

    // The EngineLoop's pass runner: the actual update pass, on a worker task. It never throws —
    // failures go to PassEnded.
    private void RunLoopPass(LoopPass pass)
    {
        _ = Task.Run(async () =>
        {
            // Activity.Current flows with the execution context into Task.Run, so it is cleared
            // here. The pass's heartbeat and install spans then start as new roots instead of
            // nesting under whatever span was current when the loop scheduled the pass.
            Activity.Current = null;
            Exception? error = null;
            try
            {
                if (pass.FirstOfRun)
                {
                    // The persisted state machine should always be in an end state (the main engine
                    // leaves it completed, the updater leaves it restarting); anything else is a bug.
                    if (_engineState.CurrentPlatform != null
                        && _engineState.CurrentPlatform.Status != PlatformStatus.Completed)
                    {
                        _logger.LogError("Invalid current platform status: {_engineState.CurrentPlatform.Status}.", _engineState.CurrentPlatform.Status);
                    }
                    // Both flags are reset at the start of each run. The first pass then reports
                    // LoopStart and never carries PostAttempt over from an earlier run.
                    _isFirstIteration = true;
                    _lastIterationStartedAttempt = false;
                }

                await InstallLatestPlatform(pass.IsManual);
            }
            catch (Exception ex)
            {
                error = ex;
            }

            // This sits outside the try, so the loop hears about every pass exactly once, whether
            // it completed or threw. A missed call would leave the loop waiting on a pass that is
            // over.
            _loop.PassEnded(error);
        });
    }

    public void RequestManualUpdate()
    {
        _loop.RequestManualPass();
    }

    public bool RequestCheckNow()
    {
        return _loop.CheckNow();
    }

    public bool RequestSkipDelay()
    {
        return _loop.SkipDelay();
    }

    public bool IsRunning => _engineState.Snapshot.Loop == LoopState.Running;

    public bool IsPaused => _engineState.Snapshot.Parked;

    public bool IsBusy => _engineState.Snapshot.WorkHolder is not null;

    public Task WaitForLoopFinished => _loop.Finished;

    public void Run()
    {
        _loop.Run();
    }

    public void LoadState(bool perUser)
    {
        _loop.LoadState(perUser);
    }

    private void LoadStateCore(bool perUser)
    {
        using var loadActivity = _telemetry.StartActivity("Updater.LoadState");
        var currentPlatform = _platformStorage.GetCurrentPlatform();
        var targetPlatform = _platformStorage.GetTargetPlatform();

        _engineState.Update(s => s with { Current = currentPlatform, Target = targetPlatform });

        loadActivity?.SetTag("StateFileStatus", _stateManager.LoadStatus?.ToString());
        loadActivity?.SetTag("StateKeyCount", _stateManager.KeyCount);

        // After an Updater self-update the service resumes a platform install that ran with the
        // previous Updater copy. If the restored Updater still does not match the target command's
        // expected version, the target command is stale.
        if (_engineState.TargetPlatform is { Status: PlatformStatus.Restarting } restartingTargetPlatform)
        {
            var expectedUpdaterVersion = restartingTargetPlatform.UpdaterVersion;
            var activeUpdaterVersion = _coreHostConstants.GetUpdaterVersion();
            if (expectedUpdaterVersion != activeUpdaterVersion)
            {
                var uniqueStateKey = Platform.Platform.GetUniqueStateKey(restartingTargetPlatform.PlatformVersion);
                // The state key is marked Error for this platform version.
                _stateManager.AddKeyData(uniqueStateKey, PlatformStatus.Error.ToString());
                // Opens the retry cool-down for the expected Updater version.
                _msiRetryCooldown.RecordFailure(expectedUpdaterVersion);
                _lastUpdateErrorStore.RecordFailure(
                    "UPDATER_ERROR",
                    $"Updater self-update to {expectedUpdaterVersion} did not complete (version mismatch after restart)",
                    restartingTargetPlatform.PlatformVersion);
                _logger.LogWarning(
                    "Cancelling target platform install due to updater version mismatch after restart (target: {targetUpdaterVersion} active: {activeUpdaterVersion})",
                    expectedUpdaterVersion,
                    activeUpdaterVersion);
                // Cancel runs before SetTargetPlatform(null), because afterwards TargetPlatform is
                // null and the in-flight operation can no longer be reached.
                _engineState.TargetPlatform.CancelOperation();
                SetTargetPlatform(null);
                _delayCoordinator.AllowPostponeUpdgrade();
            }
        }
    }

    public void Stop()
    {
        _loop.Stop();
    }

    // The run ends here too: the updater self-update leaves it, and an interactive-only pass
    // always ends it (the service may never restart on its own).
    private void EndWork(WorkFollowUp followUp)
    {
        // WorkFollowUp is a flag set, and PerformChange may combine PollNow with StopLoop.
        if ((followUp & WorkFollowUp.StopLoop) != 0)
        {
            // Telemetry is flushed before the loop stops, because the Updater self-update replaces
            // this process.
            FlushBeforeUpdaterRestart();
        }

        _loop.EndWork(followUp);
    }

    // The decision logic is the pure UpdatePlanner.PlanLoopEnding; this is only its apply side.
    // Every interpreter of pass endings (automatic, manual, go-ahead) shares it.
    private WorkFollowUp ApplyLoopEnding(PlatformStatus? finalStatus)
    {
        // Only StopLoop reaches the caller. The other effects are applied here and return None,
        // and any effect not listed here does nothing.
        switch (UpdatePlanner.PlanLoopEnding(finalStatus))
        {
            case PassEndingEffect.StopLoop:
                return WorkFollowUp.StopLoop;
            case PassEndingEffect.EnableDelay:
                _delayCoordinator.EnableDelay();
                break;
            case PassEndingEffect.RecordDeferral:
                _delayCoordinator.RecordDeferral();
                break;
        }

        return WorkFollowUp.None;
    }

    // Flushes telemetry before the loop stops for an Updater restart; a failure is only logged.
    private void FlushBeforeUpdaterRestart()
    {
        try
        {
            _telemetry.Flush();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Telemetry flush before the Updater restart failed");
        }
    }

    public Task Pause()
    {
        _loop.Pause();
        return Task.CompletedTask;
    }

    public Task Resume()
    {
        _loop.Resume();
        return Task.CompletedTask;
    }

    /// <summary>
    /// This must be paired with ExitBusyState, and only after it returned true.
    /// </summary>
    public bool TryEnterBusyState()
    {
        return _loop.BeginWork(WorkKind.Other);
    }

    public void ExitBusyState()
    {
        _loop.EndWork(WorkFollowUp.None);
    }

    private void SetTargetPlatform(IPlatform? targetPlatform)
    {
        // The in-memory target and its persisted version are always set together, and null clears
        // both.
        _engineState.TargetPlatform = targetPlatform;
        _platformStorage.SetTargetPlatformVersion(_engineState.TargetPlatform?.PlatformVersion);
    }

    // The heartbeat: one Updater.AutoUpdateHeartbeat activity carrying the whole pass as children,
    // emitted only on loop start, after an attempt, every six hours, or for a manual update.
    internal async Task InstallLatestPlatform(bool isManual = false)
    {
        // Heartbeat frequency: one heartbeat activity per loop start, per update trigger, and every
        // PeriodicHeartbeatInterval otherwise; suppressed only when the previous cycle already
        // reported an update attempt.
        var now = _timeProvider.UtcNow;
        // _lastHeartbeatAtUtc starts at DateTime.MinValue, so the periodic test is always true
        // before the first heartbeat. Example: last at 00:00, now 05:59 is not due, and 06:00 is
        // due.
        var periodicDue = now - _lastHeartbeatAtUtc >= PeriodicHeartbeatInterval;
        var emitHeartbeat = isManual || _isFirstIteration || _lastIterationStartedAttempt || periodicDue;
        // The reasons take precedence in this order: Manual, LoopStart, PostAttempt, Periodic. The
        // reason is null only when no heartbeat is emitted.
        var heartbeatReason = isManual ? "Manual" : _isFirstIteration ? "LoopStart" : _lastIterationStartedAttempt ? "PostAttempt" : periodicDue ? "Periodic" : null;
        // The flag is cleared before the pass runs, so a throwing first pass does not leave it
        // set.
        _isFirstIteration = false;
        var startedAttemptThisCycle = false;
        if (emitHeartbeat)
        {
            // The timestamp moves only when a heartbeat is emitted. The six-hour window therefore
            // counts from the last heartbeat of any reason.
            _lastHeartbeatAtUtc = now;
        }

        Activity? heartbeat = emitHeartbeat ? _telemetry.StartActivity("Updater.AutoUpdateHeartbeat") : null;
        heartbeat?.SetTag("Reason", heartbeatReason);
        var autoUpdate = StateManagement.AutoUpdateSetting.Resolve(_groupPolicyService, _configurationProvider);
        heartbeat?.SetTag("AutoUpdateDisabled", autoUpdate.Disabled);
        heartbeat?.SetTag("AutoUpdateDisabledSource", autoUpdate.Source.ToString());
        try
        {
            var result = await RunUpdatePass(
                isManual ? UpdatePassTrigger.Manual : UpdatePassTrigger.Auto,
                autoUpdate,
                beforeInstall: () =>
                {
                    // The heartbeat is closed before the install span starts, so the install trace
                    // is not a child of it. It is nulled so the finally does not dispose it a
                    // second time.
                    heartbeat?.Dispose();
                    heartbeat = null;
                    // Clearing the ambient activity makes Updater.InstallLatestPlatform a new root
                    // span rather than a sibling under the closed heartbeat.
                    Activity.Current = null;
                },
                attemptStarted: () => startedAttemptThisCycle = true);

            if (result.Outcome == UpdatePassOutcome.Busy)
            {
                heartbeat?.SetTag("Skipped", true);
                if (isManual)
                {
                    _logger.LogWarning("Manual update requested while the engine is busy; deferred to the next pass");
                    // A manual request that finds the engine busy is deferred, not dropped.
                    _loop.DeferManualPass();
                }
            }
        }
        finally
        {
            // This runs in finally, so a throwing pass still records whether it started an
            // attempt. The next pass needs that flag to pick a PostAttempt heartbeat.
            _lastIterationStartedAttempt = startedAttemptThisCycle;
            heartbeat?.Dispose();
        }
    }

    // The single update-pass entry point (every trigger calls it):
    //  1. refuse entirely when the install tree is gone (uninstall in progress / disk repaired) —
    //     a trigger must never turn into a first install
    //  2. abandon a staged target that is above the MaxAllowedVersion policy
    //  3. act only on the planner's pre-check decision: run through, install the staged target,
    //     or skip outright (a manual pass with nothing installed reports NothingToInstall instead)
    //  4. perform the check (or accept the staged target), then let the planner pick what to do
    //     with it: install as-is, or cancel the staged install and install the candidate
    internal async Task<UpdatePassResult> RunUpdatePass(
        UpdatePassTrigger trigger,
        StateManagement.AutoUpdateSetting autoUpdate,
        Action? beforeInstall = null,
        Action? attemptStarted = null)
    {
        // A refused BeginWork returns before the try, so EndWork is only ever paired with a
        // BeginWork that succeeded.
        if (!_loop.BeginWork(WorkKind.LoopPass))
        {
            return new UpdatePassResult(UpdatePassOutcome.Busy);
        }

        // This stays None if the core pass throws, so an exception never stops the loop.
        var followUp = WorkFollowUp.None;
        try
        {
            var result = await RunUpdatePassCore(trigger, autoUpdate, beforeInstall, attemptStarted);
            followUp = ApplyLoopEnding(result.FinalStatus);
            return result;
        }
        finally
        {
            EndWork(followUp);
        }
    }

    // An offline upgrade, run as a sync pass: it waits out a busy engine up to SyncBusyWaitLimit
    // instead of answering Busy at once, then maps the pass result to an exit code.
    public async Task<int> PerformSyncUpgrade(bool notifyResult)
    {
        var activity = _telemetry.StartActivity("Updater.PerformSyncUpgrade");
        // The exit code starts at 1, so a throw before the mapped return is tagged as a failure.
        var exitCode = 1;
        try
        {
            var autoUpdate = StateManagement.AutoUpdateSetting.Resolve(_groupPolicyService, _configurationProvider);
            // Captured before the pass: a completed first install retires the saved caller id.
            var firstInstall = _engineState.CurrentPlatform == null;

            // The pass is retried while the engine is busy; Busy still comes back when the
            // wait runs out.
            var stopwatch = Stopwatch.StartNew();
            UpdatePassResult result;
            var busyWaitLogged = false;
            // There is always at least one attempt. With the defaults of 5 minutes and 1 second,
            // that is about 300 retries before the last Busy result is returned.
            do
            {
                result = await RunSyncPass(autoUpdate, notifyResult);
                if (result.Outcome != UpdatePassOutcome.Busy || stopwatch.Elapsed >= SyncBusyWaitLimit)
                {
                    break;
                }

                if (!busyWaitLogged)
                {
                    _logger.LogWarning("Engine busy; upgrade-sync waits up to {Limit}", SyncBusyWaitLimit);
                    busyWaitLogged = true;
                }

                await Task.Delay(SyncBusyPollInterval);
            }
            while (true);

            if (firstInstall && result.Outcome == UpdatePassOutcome.Completed)
            {
                _stateManager.RemoveKeyData(ENGINE_FIRST_INSTALL_CALLERID);
            }

            if (result.Outcome == UpdatePassOutcome.NotFinished)
            {
                activity?.SetTag("RejectedStatus", result.FinalStatus?.ToString());
                _logger.LogError("Sync upgrade stopped at {PlatformStatus}, which an offline upgrade must not reach", result.FinalStatus);
            }

            // The code is assigned here so that the finally tags the mapped code.
            return exitCode = ToSyncUpgradeExitCode(result);
        }
        finally
        {
            AnnotateInstallActivity(activity, exitCode);
            activity?.Dispose();
        }
    }

    // Maps a sync pass result to the process exit code. A check failure caused by a signature
    // mismatch exits 69; the rest of the check failures exit 66.
    internal static int ToSyncUpgradeExitCode(UpdatePassResult result) => result.Outcome switch
    {
        UpdatePassOutcome.NothingToInstall => 0,
        UpdatePassOutcome.Completed => 0,
        UpdatePassOutcome.Failed => result.ErrorFromInstaller ? 80 : 1,
        UpdatePassOutcome.Busy => 32,
        UpdatePassOutcome.CheckFailed => result.CheckOutcome == UpdateCheckOutcome.SignatureValidationFailed ? 69 : 66,
        // Gated and NotFinished both mean "ran, but did not reach a good end state".
        _ => 1,
    };

    // Exit-code and outcome tagging shared by the install spans and the upgrade-sync span:
    // ExitCode is the integer, ExitCodeName the ExitCodes-enum name, and a non-zero exit
    // marks the span as an error.
    private static void AnnotateInstallActivity(Activity? activity, int exitCode)
    {
        if (activity == null)
        {
            return;
        }

        activity.SetTag("ExitCode", exitCode);
        // An exit code with no named enum member prints as its number.
        activity.SetTag("ExitCodeName", ((Shared.ExitCodes)exitCode).ToString());
        if (exitCode != 0)
        {
            activity.SetStatus(ActivityStatusCode.Error, ((Shared.ExitCodes)exitCode).ToString());
        }
    }

    // A sync pass: drops a target the pass left outside a terminal state (or one whose install
    // threw), clears a stale staged target, and logs state that could not be saved.
    private async Task<UpdatePassResult> RunSyncPass(StateManagement.AutoUpdateSetting autoUpdate, bool notifyResult)
    {
        if (!_loop.BeginWork(WorkKind.SyncPass))
        {
            return new UpdatePassResult(UpdatePassOutcome.Busy);
        }

        // This snapshot makes the difference in the finally count only the save failures from this
        // pass.
        var saveFailuresBefore = _stateManager.SaveFailureCount;
        try
        {
            var result = await RunUpdatePassCore(UpdatePassTrigger.Sync, autoUpdate, beforeInstall: null, attemptStarted: null, notifySyncResult: notifyResult);
            var targetAfter = _engineState.TargetPlatform;
            switch (UpdatePlanner.PlanSyncEnding(result.Outcome, result.CheckOutcome, targetAfter != null))
            {
                case PassEndingEffect.DropRejectedTarget:
                    // A target that stopped outside the terminal states must never stick:
                    // left in place, the next pass would treat it as already in flight.
                    DropRejectedSyncTarget(result.FinalStatus ?? targetAfter!.Status);
                    break;
                case PassEndingEffect.ClearStaleTarget:
                    ClearStaleSyncTarget();
                    break;
            }

            return result;
        }
        catch (Exception ex) when (_engineState.TargetPlatform is { } failed)
        {
            DropRejectedSyncTarget(failed.Status, ex);
            // A bare throw keeps the original stack trace.
            throw;
        }
        finally
        {
            var newFailures = _stateManager.SaveFailureCount - saveFailuresBefore;
            if (newFailures > 0)
            {
                _logger.LogError("Sync upgrade state not persisted ({SaveFailures} failed save(s)); a restarted service reads the previous state", newFailures);
            }

            // A sync pass never stops the loop or asks for a poll.
            _loop.EndWork(WorkFollowUp.None);
        }
    }

    // Probes the install tree: a missing tree tags the current span on every pass, and is
    // logged and reported in its own activity once.
    private bool ReportMissingInstallTree()
    {
        InstallTreeReport? missing;
        try
        {
            // A probe failure counts as the tree being present, so a failing probe never blocks
            // updates.
            missing = _installTreeProbe.FindMissingTree();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Install tree probe failed");
            return false;
        }

        if (missing == null)
        {
            return false;
        }

        // This tag is set on every pass while the tree is missing, even after the log has been
        // written.
        Activity.Current?.SetTag("InstallTreeMissing", true);
        if (_installTreeMissingReported)
        {
            // Still gone: the trace tag keeps the span state truthful, the log/counter do not repeat.
            return true;
        }

        // Once set, the latch stays set for the life of this Engine.
        _installTreeMissingReported = true;
        _logger.LogWarning(
            "The running Updater's install folder is gone (UpdaterDir={UpdaterDir}, Executable={Executable}, VersionMarker={VersionMarker}, Receipt={Receipt}, PlatformFolder={PlatformFolder}, LaunchdPlist={LaunchdPlist})",
            missing.UpdaterDirPresent, missing.ExecutablePresent, missing.VersionMarkerPresent, missing.ReceiptPresent, missing.PlatformRootPresent, missing.LaunchdPlistPresent);
        using var treeActivity = _telemetry.StartActivity("Updater.InstallTreeMissing");
        treeActivity?.SetTag("UpdaterDirPresent", missing.UpdaterDirPresent);
        treeActivity?.SetTag("ExecutablePresent", missing.ExecutablePresent);
        treeActivity?.SetTag("VersionMarkerPresent", missing.VersionMarkerPresent);
        treeActivity?.SetTag("ReceiptPresent", missing.ReceiptPresent);
        treeActivity?.SetTag("PlatformRootPresent", missing.PlatformRootPresent);
        treeActivity?.SetTag("LaunchdPlistPresent", missing.LaunchdPlistPresent);
        return true;
    }

    private async Task<UpdatePassResult> RunUpdatePassCore(
        UpdatePassTrigger trigger,
        StateManagement.AutoUpdateSetting autoUpdate,
        Action? beforeInstall,
        Action? attemptStarted,
        bool notifySyncResult = false)
    {
        _logger.LogTrace("InstallLatestPlatform");

        // An install tree that is gone stops the pass before any check or install.
        var installTreeMissing = ReportMissingInstallTree();
        var currentForGate = _engineState.CurrentPlatform;
        var targetForGate = _engineState.TargetPlatform;
        // The cap is checked only when the tree is present and both current and target exist. The
        // short-circuit also keeps IsAboveMaxAllowedVersion from logging its warning on other
        // passes.
        var targetAboveMaxAllowed = !installTreeMissing
            && currentForGate != null
            && targetForGate != null
            && IsAboveMaxAllowedVersion(targetForGate);

        // The side effects decided from the state before this pass —
        // the complete ruleset lives in UpdatePlanner.PlanBeforeCheck.
        var plan = UpdatePlanner.PlanBeforeCheck(new PreCheckFacts(
            trigger,
            autoUpdate.Disabled,
            installTreeMissing,
            currentForGate != null,
            targetForGate?.Status,
            targetAboveMaxAllowed));
        // A missing tree returns before any cancel, check or install, so nothing staged is
        // touched.
        if (plan.Decision == PreCheckDecision.SkipInstallTreeMissing)
        {
            _logger.LogTrace("The install tree is gone; the pass does nothing");
            return new UpdatePassResult(UpdatePassOutcome.InstallTreeMissing);
        }

        // A staged target the planner abandons is cancelled before the check.
        if (plan.AbandonTarget)
        {
            _logger.LogTrace("Canceling in-progress install for platform {platformVersion}", targetForGate!.PlatformVersion);
            CancelAndClearTargetPlatform();
        }

        if (plan.Decision == PreCheckDecision.Gated)
        {
            _logger.LogTrace("AutoUpdateDisabled is set by {source}; skipping auto-update", autoUpdate.Source);
            // A gated pass still refreshes the channel list and runs migration, even though it
            // skips the check and install.
            await _channelsListCache.InvalidateAsync();
            await _channelMigration.MigrateAsync();
            return new UpdatePassResult(UpdatePassOutcome.Gated);
        }

        if (plan.Decision == PreCheckDecision.RefuseNothingInstalled)
        {
            _logger.LogWarning("Manual update requested with no platform installed; a trigger must never turn into a first install");
            return new UpdatePassResult(UpdatePassOutcome.NothingToInstall);
        }

        if (plan.Decision == PreCheckDecision.NoEligibleTarget)
        {
            return new UpdatePassResult(UpdatePassOutcome.NothingToInstall);
        }

        if (plan.Decision == PreCheckDecision.InstallStagedTarget)
        {
            var staged = _engineState.TargetPlatform!;
            _logger.LogTrace("Install triggered for platform {platformVersion}", staged.PlatformVersion);
            return await InstallChosenPlatform(trigger, staged, UpdatePlanner.PlanStagedInstall(staged.Status), beforeInstall, attemptStarted, notifySyncResult);
        }

        // Perform the check itself and let the planner pick what to install: then decide whether
        // to install the current target or the candidate.
        var checkResult = await CheckForUpdateCore();
        var candidateForInstall = checkResult.Candidate;
        // The staged target is read after the check, for the planner's second decision.
        var currentForInstall = _engineState.TargetPlatform;
        _logger.LogTrace("isInstallInProgress: {isInstallInProgress}", currentForInstall != null);

        var postCheckFacts = new PostCheckFacts(
            Trigger: trigger,
            FinishInFlightOnly: plan.FinishInFlightOnly,
            CheckOutcome: checkResult.Outcome,
            CandidateStatus: candidateForInstall?.Status,
            TargetStatus: currentForInstall?.Status);
        var postCheck = UpdatePlanner.PlanAfterCheck(postCheckFacts);

        // Any non-Install decision other than UpToDate reports CheckFailed. It carries the check
        // outcome, which ToSyncUpgradeExitCode uses to tell 69 from 66.
        if (postCheck.Decision != PostCheckDecision.Install)
        {
            return new UpdatePassResult(postCheck.Decision == PostCheckDecision.NothingToInstall ? UpdatePassOutcome.NothingToInstall : UpdatePassOutcome.CheckFailed, checkResult.Outcome);
        }

        _logger.LogTrace("Install triggered for platform {platformVersion}", candidateForInstall!.PlatformVersion);

        // With a staged target, the planner decides again with the staged and candidate
        // versions compared.
        if (currentForInstall != null)
        {
            // Versions that cannot be compared pass null, and the planner decides without an
            // ordering.
            int? targetVsCandidate = VersionUtils.TryCompare(currentForInstall.PlatformVersion, candidateForInstall.PlatformVersion, out var compared, _logger) ? compared : null;
            postCheckFacts.TargetVersusCandidate = targetVsCandidate;
            // The second plan replaces the first one completely.
            postCheck = UpdatePlanner.PlanAfterCheck(postCheckFacts);
        }

        if (postCheck.CancelStagedTarget)
        {
            if (trigger == UpdatePassTrigger.Sync)
            {
                _logger.LogTrace("Sync upgrade supersedes staged platform {platformVersion}", currentForInstall!.PlatformVersion);
            }
            else
            {
                _logger.LogTrace("Canceling in-progress install for platform {platformVersion}", currentForInstall!.PlatformVersion);
            }
            currentForInstall.CancelOperation();
        }
        var chosen = postCheck.Platform == InstallChoice.StagedTarget ? currentForInstall! : candidateForInstall;
        return await InstallChosenPlatform(trigger, chosen, postCheck, beforeInstall, attemptStarted, notifySyncResult);
    }

    private async Task<UpdatePassResult> InstallChosenPlatform(
        UpdatePassTrigger trigger, IPlatform platform, PostCheckPlan plan, Action? beforeInstall, Action? attemptStarted, bool notifySyncResult)
    {
        beforeInstall?.Invoke();
        using var installRoot = _telemetry.StartActivity("Updater.InstallLatestPlatform");
        installRoot?.SetTag("Trigger", trigger.ToString());
        UpdatePassResult installPlatformResult;
        if (plan.ForceAllow)
        {
            _delayCoordinator.ForceAllow();
        }

        if (plan.ForceRetry)
        {
            _msiRetryCooldown.ForceRetry();
        }

        if (plan.PrepareUnattendedInstall)
        {
            platform.PrepareUnattendedInstall();
        }

        // The target is persisted before the install starts. A restart mid-install then reloads it
        // through LoadStateCore.
        SetTargetPlatform(platform);
        // This fires after the target is set but before the install runs. For a go-ahead it
        // releases the waiting caller with 0 at this point.
        attemptStarted?.Invoke();
        // Silent mode comes from the plan; the result is notified only for a sync pass that asked for it.
        platform.SilentUpgrade = plan.Silent;
        platform.NotifyUpgradeResult = trigger == UpdatePassTrigger.Sync && notifySyncResult;
        await platform.InstallPlatform(_engineState.CurrentPlatform, allowUpdaterUpdates: plan.AllowUpdaterUpdates, interactive: false, sessionId: string.Empty);

        var status = platform.Status;
        installRoot?.SetTag("PlatformStatus", status.ToString());
        var outcome = UpdatePlanner.OutcomeOf(status);
        // A NotFinished pass skips FinalizeCandidatePlatform and keeps the target staged. The next
        // pass then sees it as in flight.
        if (outcome == UpdatePassOutcome.NotFinished)
        {
            // Handle platform status if install was not finished
            _logger.LogTrace("Final platform status: {platformStatus}", status);
            installPlatformResult = new UpdatePassResult(UpdatePassOutcome.NotFinished, finalStatus: status);
        }
        else
        {
            // Finalize platform bookkeeping and updater state management
            FinalizeCandidatePlatform(platform);
            installPlatformResult = outcome == UpdatePassOutcome.Completed
                ? new UpdatePassResult(UpdatePassOutcome.Completed, finalStatus: status)
                : new UpdatePassResult(UpdatePassOutcome.Failed, finalStatus: status, errorFromInstaller: platform.LastInstallErrorFromInstaller);
        }

        return installPlatformResult;
    }

    // A standalone update check. Candidate is null exactly when the retrieval stopped without a
    // platform; an engine that is already busy refuses before the network call.
    public async Task<UpdateCheckResult> CheckForUpdate()
    {
        if (!_loop.BeginWork(WorkKind.Check))
        {
            _logger.LogTrace("Update check refused: the engine is busy");
            return new UpdateCheckResult(UpdateCheckOutcome.EngineBusy, null);
        }

        try
        {
            return await CheckForUpdateCore();
        }
        finally
        {
            _loop.EndWork(WorkFollowUp.None);
        }
    }

    private async Task<UpdateCheckResult> CheckForUpdateCore()
    {
        // The channel cache is invalidated and migrated before every retrieval. The Gated branch
        // of the update pass does the same in the same order.
        await _channelsListCache.InvalidateAsync();
        await _channelMigration.MigrateAsync();
        var retrievalResult = await _updateChecker.GetPlatform();
        if (retrievalResult.Platform == null)
        {
            if (retrievalResult.Error == PlatformRetrievalError.SignatureValidationFailed)
            {
                _logger.LogError("Platform retrieval failed due to signature validation");
            }

            var failedOutcome = retrievalResult.Error switch
            {
                PlatformRetrievalError.AlreadyUpToDate => UpdateCheckOutcome.UpToDate,
                PlatformRetrievalError.PolicyCapped => UpdateCheckOutcome.PolicyCapped,
                PlatformRetrievalError.SignatureValidationFailed => UpdateCheckOutcome.SignatureValidationFailed,
                _ => UpdateCheckOutcome.Failed,
            };
            return new UpdateCheckResult(failedOutcome, null);
        }

        var candidatePlatform = retrievalResult.Platform;
        // With nothing installed, "0.0.0-0" stands in as the lowest version, so any readable
        // candidate compares newer and the outcome becomes FirstInstall. Example: "0.0.0-0"
        // against "24.10.1" gives < 0.
        var currentPlatformVersion = _engineState.CurrentPlatform?.PlatformVersion ?? "0.0.0-0";
        _logger.LogTrace("CurrentPlatform: {currentPlatformVersion} CandidatePlatform: {candidatePlatformVersion}", currentPlatformVersion, candidatePlatform.PlatformVersion);

        // Comparison inputs must be readable before deciding whether an install can proceed.
        if (!VersionUtils.TryCompare(currentPlatformVersion, candidatePlatform.PlatformVersion, out var comparisonResult, _logger))
        {
            return new UpdateCheckResult(UpdateCheckOutcome.VersionComparisonFailed, candidatePlatform);
        }

        // Skip installation if there is no new platform version
        if (comparisonResult >= 0)
        {
            return new UpdateCheckResult(UpdateCheckOutcome.UpToDate, candidatePlatform);
        }

        return new UpdateCheckResult(_engineState.CurrentPlatform == null ? UpdateCheckOutcome.NoPlatformInstalled : UpdateCheckOutcome.UpdateAvailable, candidatePlatform);
    }

    // A staged target above the operator's MaxAllowedVersion is abandoned so the next check
    // sees the capped candidate instead of an in-flight platform.
    private bool IsAboveMaxAllowedVersion(IPlatform target)
    {
        var maxAllowedVersion = _groupPolicyService.GetMaxAllowedVersion();
        // A blank or missing policy means no cap.
        if (string.IsNullOrWhiteSpace(maxAllowedVersion))
        {
            return false;
        }

        // A version that cannot be compared is never treated as above the cap, and equality is
        // allowed. Example: with max 23.10.0, target 23.10.0 stays and 23.10.1 is abandoned.
        if (!VersionUtils.TryCompare(target.PlatformVersion, maxAllowedVersion, out var comparison, _logger) || comparison <= 0)
        {
            return false;
        }

        _logger.LogWarning("Staged platform {platformVersion} is above MaxAllowedVersion {maxAllowedVersion}; abandoning it", target.PlatformVersion, maxAllowedVersion);

        return true;
    }

    // Drops the target of a sync pass that stopped short, recording the failure.
    private void DropRejectedSyncTarget(PlatformStatus status, Exception? exception = null)
    {
        // This does nothing without a target, so a second call after the target is cleared has no
        // effect.
        if (_engineState.TargetPlatform == null)
        {
            return;
        }

        var platformVersion = _engineState.TargetPlatform.PlatformVersion;
        _logger.LogError(exception, "Sync upgrade to platform {PlatformVersion} stopped at {PlatformStatus}; dropping the target", platformVersion, status);
        _lastUpdateErrorStore.RecordFailure(
            "UPDATER_ERROR",
            $"Offline upgrade to platform {platformVersion} stopped at {status}",
            platformVersion);
        CancelAndClearTargetPlatform();
    }

    // A sync pass that found the platform up to date clears a staged target left over from
    // an unfinished install.
    private void ClearStaleSyncTarget()
    {
        if (_engineState.TargetPlatform == null)
        {
            return;
        }

        var platformVersion = _engineState.TargetPlatform.PlatformVersion;
        _logger.LogWarning("Sync upgrade found the platform up to date; clearing staged platform {PlatformVersion}", platformVersion);
        CancelAndClearTargetPlatform();
    }

    private void CancelAndClearTargetPlatform()
    {
        // The live object is cancelled before the reference is cleared, both in memory and on
        // disk.
        _engineState.TargetPlatform?.CancelOperation();
        SetTargetPlatform(null);
        _delayCoordinator.AllowPostponeUpdgrade();
    }

    // Install bookkeeping: records the failure or makes the installed platform current.
    private void FinalizeCandidatePlatform(IPlatform candidatePlatform)
    {
        // Statuses other than Completed or Error clear the target without recording a failure.
        if (candidatePlatform.Status != PlatformStatus.Completed)
        {
            _logger.LogError("Cannot install platform {candidatePlatformVersion}", candidatePlatform.PlatformVersion);
            if (candidatePlatform.Status == PlatformStatus.Error)
            {
                // The error code tells whether the installer itself reported the failure.
                var installerError = candidatePlatform.LastInstallErrorFromInstaller;
                _lastUpdateErrorStore.RecordFailure(
                    installerError ? "INSTALLER_ERROR" : "UPDATER_ERROR",
                    "Update to platform " + candidatePlatform.PlatformVersion + " failed" + (installerError ? " (reported by the installer)" : string.Empty),
                    candidatePlatform.PlatformVersion);
            }

            SetTargetPlatform(null);
            _delayCoordinator.AllowPostponeUpdgrade();

            return;
        }

        _lastUpdateErrorStore.Clear();

        // Current and target change in one state update, then the persisted versions follow.
        _engineState.Update(s => s with { Current = candidatePlatform, Target = null });
        _platformStorage.SetTargetPlatformVersion(null);
        _delayCoordinator.AllowPostponeUpdgrade();

        // The failure count is read before Reset, and only for this log.
        var priorFailures = _msiRetryCooldown.GetFailureCount(candidatePlatform.UpdaterVersion);
        if (priorFailures > 0)
        {
            _logger.LogTrace("Platform install succeeded after {MsiFailureCount} previous MSI failure(s) for updater {UpdaterVersion}", priorFailures, candidatePlatform.UpdaterVersion);
        }

        _msiRetryCooldown.Reset(candidatePlatform.UpdaterVersion);

        _platformStorage.SetCurrentPlatformVersion(candidatePlatform.PlatformVersion);
    }

    public bool IsFirstInstallPending()
    {
        return !string.IsNullOrEmpty(_stateManager.GetKeyData(ENGINE_FIRST_INSTALL_CALLERID));
    }

    public Task<int> PerformInteractiveInstall(string callerId)
    {
        // A null caller id means the Updater restarted after updating itself, and the id is loaded
        // from state.
        return RunFirstInstall(interactive: true, restarted: callerId == null, callerId);
    }

    public Task<int> PerformSilentInstall(bool restarted)
    {
        return RunFirstInstall(interactive: false, restarted, callerId: null);
    }

    /// <summary>
    /// Downloads the candidate platform and runs it as a first install: interactive (dashboard,
    /// optional rollback) or silent (service resuming a persisted install). Returns a process exit code.
    /// </summary>
    private async Task<int> RunFirstInstall(bool interactive, bool restarted, string? callerId)
    {
        using var activity = _telemetry.StartActivity(interactive ? "Updater.PerformInteractiveInstall" : "Updater.PerformSilentInstall");
        if (!interactive)
        {
            activity?.SetTag("Restarted", restarted);
        }

        var exitCode = 0;
        try
        {
            // This sits inside the outer try, so even the busy exit code 32 is tagged on the
            // activity. The inner try begins only after BeginWork succeeds, which keeps EndWork
            // paired with it.
            if (!_loop.BeginWork(WorkKind.FirstInstall))
            {
                return exitCode = 32;
            }

            var followUp = WorkFollowUp.None;
            try
            {
                // Unlike CheckForUpdateCore, this does not refresh the channels or compare
                // versions. Whatever candidate is retrieved gets installed.
                var retrievalResult = await _updateChecker.GetPlatform();
                if (retrievalResult.Platform == null)
                {
                    return exitCode = retrievalResult.Error == PlatformRetrievalError.SignatureValidationFailed ? 69 : 66;
                }

                var candidatePlatform = retrievalResult.Platform;

                if (interactive && callerId == null)
                {
                    // The Updater updated itself first: the service resumes the persisted install
                    // interactively and owns the dashboard/outcome screen.
                    callerId = _stateManager.GetKeyData(ENGINE_FIRST_INSTALL_CALLERID);
                    if (string.IsNullOrEmpty(callerId))
                    {
                        _logger.LogError("Can't find saved callerId after Updater update");
                        return exitCode = 1;
                    }
                }

                var callerIdForHook = callerId ?? string.Empty;

                // The Updater may update itself only for an interactive or resumed install. A
                // fresh silent install never allows it.
                await candidatePlatform.InstallPlatform(currentPlatform: null, allowUpdaterUpdates: interactive || restarted, interactive, sessionId: callerIdForHook);

                var status = candidatePlatform.Status;
                if (status == PlatformStatus.Error)
                {
                    // The finally requests the rollback even when cleanup throws. The cleanup
                    // exception still propagates after that.
                    try
                    {
                        await _platformService.CleanupAfterUninstall(candidatePlatform.InstallerVersion);
                    }
                    finally
                    {
                        if (interactive || restarted)
                        {
                            _failedInstallRollback.RequestRollback(FirstInstallFailureReason(interactive, candidatePlatform.LastInstallErrorFromInstaller));
                        }
                    }

                    return exitCode = candidatePlatform.LastInstallErrorFromInstaller ? 80 : 1;
                }

                if (status == PlatformStatus.Restarting)
                {
                    _logger.LogTrace("Restarting");
                    if (interactive)
                    {
                        // The caller id is saved so the service can reload it after the Updater
                        // replaces this process (see the resume branch above).
                        _stateManager.AddKeyData(ENGINE_FIRST_INSTALL_CALLERID, callerIdForHook);
                    }

                    // StopLoop flushes telemetry in EndWork before the loop stops.
                    followUp = WorkFollowUp.StopLoop; // the updater self-update replaces this process

                    return exitCode = 48;
                }

                _stateManager.RemoveKeyData(ENGINE_FIRST_INSTALL_CALLERID);
                // This sets only the current platform. The first-install path never stages a
                // target.
                _engineState.CurrentPlatform = candidatePlatform;
                _platformStorage.SetCurrentPlatformVersion(candidatePlatform.PlatformVersion);

                return exitCode = 0;
            }
            finally
            {
                EndWork(followUp);
            }
        }
        finally
        {
            AnnotateInstallActivity(activity, exitCode);
        }
    }

    private static string FirstInstallFailureReason(bool interactive, bool fromInstaller)
    {
        if (interactive)
        {
            return fromInstaller
                ? "interactive first install: the Installer reported a failure"
                : "interactive first install failed";
        }

        return fromInstaller
            ? "silent first install resume: the Installer reported a failure"
            : "silent first install resume failed";
    }

    public async Task<int> StartGoAheadUpdate()
    {
        if (!_loop.BeginWork(WorkKind.GoAhead))
        {
            // One go-ahead update at a time.
            return (int)ExitCodes.ENGINE_BUSY;
        }

        // RunContinuationsAsynchronously keeps TrySetResult, which is called from inside the
        // install path, from running the awaiting caller's continuation inline on the install's
        // thread.
        var started = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Not awaited. The BeginWork taken above now belongs to RunGoAheadUpdate, which always
        // ends it in its finally.
        _ = RunGoAheadUpdate(started);
        return await started.Task;
    }

    // Runs the go-ahead pass in the background: the caller gets 0 as soon as an install attempt
    // starts, and 1 when the pass ends without one or fails.
    private async Task RunGoAheadUpdate(TaskCompletionSource<int> started)
    {
        var followUp = WorkFollowUp.None;
        try
        {
            var result = await RunUpdatePassCore(
                UpdatePassTrigger.GoAhead,
                autoUpdate: default,
                beforeInstall: null,
                attemptStarted: () => started.TrySetResult(0));
            // This is a no-op when attemptStarted already set 0. The caller gets 1 only if the
            // pass ended without reaching an install.
            started.TrySetResult(1);
            followUp = ApplyLoopEnding(result.FinalStatus);
        }
        catch (Exception ex)
        {
            // If the install had already started, the caller holds 0 and this TrySetResult changes
            // nothing. The failure then shows only in the log.
            started.TrySetResult(1);
            _logger.LogError(ex, "The update started by start_update failed");
        }
        finally
        {
            EndWork(followUp);
        }
    }

    public async Task<int> PerformUninstall(bool interactive, string callerId)
    {
        if (!_loop.BeginWork(WorkKind.Uninstall))
        {
            return (int)ExitCodes.ENGINE_BUSY;
        }

        try
        {
            await RefreshChannelBeforeUninstall();

            // The current platform is preferred, and only one platform is uninstalled per call.
            if (_engineState.CurrentPlatform != null)
            {
                _logger.LogTrace("Uninstall existing platform {currentPlatformVersion}", _engineState.CurrentPlatform.PlatformVersion);
                if (!await _platformService.UninstallPlatform(_engineState.CurrentPlatform, interactive, callerId))
                {
                    return 1;
                }
            }
            else if (_engineState.TargetPlatform != null)
            {
                _logger.LogTrace("Uninstall target platform {targetPlatformVersion}", _engineState.TargetPlatform.PlatformVersion);
                if (!await _platformService.UninstallPlatform(_engineState.TargetPlatform, interactive, callerId))
                {
                    return 1;
                }
            }
            else
            {
                _logger.LogTrace("No existing platform to uninstall");
            }
        }
        finally
        {
            _loop.EndWork(WorkFollowUp.None);
        }

        return 0;
    }

    // One bounded attempt at refreshing the channel files before an uninstall. Past
    // UninstallRefreshLimit the uninstall proceeds with whatever channel data the updater already
    // has, and the still-running refresh is observed in the background without blocking.
    private async Task RefreshChannelBeforeUninstall()
    {
        Task refresh;
        // EnsureUpToDate may throw synchronously, and that is caught here as well.
        try
        {
            var configuration = _configurationProvider.GetConfiguration();
            refresh = _channelProvider.EnsureUpToDate(configuration.ChannelName, configuration.ChannelsDownloadURL);
        }
        catch (Exception ex)
        {
            LogUninstallRefreshFailed(ex);
            return;
        }

        // This token exists only to stop the delay timer when the refresh wins the race.
        using var limitCts = new System.Threading.CancellationTokenSource();
        if (await Task.WhenAny(refresh, Task.Delay(UninstallRefreshLimit, limitCts.Token)) != refresh)
        {
            // A refresh that loses the race is still awaited in the background, so its later fault
            // is logged instead of going unobserved.
            _ = ObserveLateRefresh(refresh);
            _logger.LogWarning("Channel refresh failed before uninstall, continuing without it: no answer within {limitSeconds} s", UninstallRefreshLimit.TotalSeconds);
            return;
        }

        limitCts.Cancel();
        try
        {
            // The refresh has already completed here, and awaiting it surfaces its exception.
            await refresh;
        }
        catch (Exception ex)
        {
            LogUninstallRefreshFailed(ex);
        }
    }

    private async Task ObserveLateRefresh(Task refresh)
    {
        try
        {
            await refresh;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Channel refresh cut off before uninstall failed later");
        }
    }

    private void LogUninstallRefreshFailed(Exception ex)
    {
        _logger.LogWarning(ex, "Channel refresh failed before uninstall, continuing without it");
    }

    public async Task<int> PerformChange(bool interactive, string callerId)
    {
        if (!_loop.BeginWork(WorkKind.Change))
        {
            return (int)ExitCodes.ENGINE_BUSY;
        }

        var channelChanged = false;
        var followUp = WorkFollowUp.None;
        try
        {
            await _channelsListCache.InvalidateAsync();
            var config = _configurationProvider.GetConfiguration();
            // Unlike the uninstall path, a refresh failure here propagates out and aborts the
            // change.
            await _channelProvider.EnsureUpToDate(config.ChannelName, config.ChannelsDownloadURL);

            // A Delayed or WaitingForUser target is finished before the change.
            if (_engineState.TargetPlatform != null)
            {
                _logger.LogTrace("Modifying target platform: {targetPlatformVersion}", _engineState.TargetPlatform.PlatformVersion);
                var targetStatus = _engineState.TargetPlatform.Status;
                // A target in any other status is left alone.
                if (targetStatus == PlatformStatus.Delayed || targetStatus == PlatformStatus.WaitingForUser)
                {
                    var preFinish = await RunUpdatePassCore(UpdatePassTrigger.ChangeResume, default, beforeInstall: null, attemptStarted: null);
                    // The follow-up from the pre-finish pass is kept and combined at the end.
                    followUp = ApplyLoopEnding(preFinish.FinalStatus);
                }
            }

            if (_engineState.CurrentPlatform == null)
            {
                _logger.LogTrace("No platform to change!");
                // This returns STATUS_NO_PLATFORM_INSTALLED when nothing is installed, even after the pre-finish pass ran.
                return (int)ExitCodes.STATUS_NO_PLATFORM_INSTALLED;
            }

            _logger.LogTrace("Modifying current platform: {currentPlatformVersion}", _engineState.CurrentPlatform.PlatformVersion);
            if (interactive)
            {
                // Open and Close are paired through the finally below.
                _changeSessionWindow.Open();
            }

            try
            {
                await _platformService.ChangePlatform(_engineState.CurrentPlatform, interactive, callerId);
            }
            finally
            {
                if (interactive)
                {
                    _changeSessionWindow.Close();
                }

                // A channel changed by the session triggers a poll once the work ends.
                var configAfter = _configurationProvider.GetConfiguration();
                // This is computed in finally, so a failed change session that did switch the
                // channel still triggers a poll.
                channelChanged = !string.Equals(config.ChannelName, configAfter.ChannelName, StringComparison.Ordinal);
                Activity.Current?.SetTag("ChannelBefore", config.ChannelName);
                Activity.Current?.SetTag("ChannelAfter", configAfter.ChannelName);
            }

            return 0;
        }
        finally
        {
            if (channelChanged)
            {
                _logger.LogInformation("Channel changed during the change session; polling now");
            }

            // PollNow is added to whatever follow-up the pre-finish pass produced.
            EndWork(channelChanged ? followUp | WorkFollowUp.PollNow : followUp);
        }
    }
}
