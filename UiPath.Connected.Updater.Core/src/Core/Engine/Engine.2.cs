/*
 * Runs the updater's engine: a background loop that checks on each poll for a newer platform
 * version and installs it, plus entry points for interactive and silent first installs, unattended
 * installs of a staged platform, uninstall, change and a standalone update check. Every entry
 * point and every loop pass must first win one shared busy flag, taken with an interlocked
 * compare-exchange. A caller that loses gets ENGINE_BUSY, or a skipped pass in the loop. The
 * current and target platforms live in IEngineState, and LoadState restores them from the platform
 * repository and state manager. Run starts the loop on a thread-pool task. Stop completes a stop
 * source, and Pause and Resume take and return a one-slot semaphore that the loop passes through
 * after each wait. After InstallPlatform returns, the outcome is read from the platform's Status,
 * and FinalizeCandidatePlatform either promotes a completed candidate to current or clears the
 * target after a failure.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using UiPath.Connected.Updater.Core.ApplicationConstants;
using UiPath.Connected.Updater.Core.Command;
using UiPath.Connected.Updater.Core.Delay;
using UiPath.Connected.Updater.Core.Engine.Polling;
using UiPath.Connected.Updater.Core.Online;
using UiPath.Connected.Updater.Core.Platform;
using UiPath.Connected.Updater.Core.StateManagement;
using UiPath.Connected.Updater.Core.Telemetry;
using UiPath.Connected.Updater.Core.Time;
using UiPath.Connected.Updater.Core.Versioning;
using UiPath.Connected.Updater.Shared;
using UiPath.Connected.Updater.Shared.GroupPolicy;
using UiPath.Connected.Updater.Shared.Online;

namespace UiPath.Connected.Updater.Core.Engine
{
    /// <summary>
    /// Drives every install, update, uninstall and change of the platform, and the loop that
    /// triggers updates automatically. Each of these runs under the same busy flag.
    /// </summary>
    internal class Engine : IEngine
    {
        // State key holding the callerId of a first install interrupted by an Updater restart
        private const string ENGINE_FIRST_INSTALL_CALLERID = "ENGINE_FIRST_INSTALL_CALLERID";
        /// <summary>
        /// Defaults to a new ChangeSessionWindow when none is injected. It is opened only around
        /// ChangePlatform in PerformChange.
        /// </summary>
        private readonly IChangeSessionWindow _changeSessionWindow;

        private readonly IChannelMigrationService _channelMigration;
        private readonly ICoreHostConstants _coreHostConstants;
        private readonly IDelayCoordinator _delayCoordinator;
        private readonly IEngineState _engineState;
        private readonly IFailedInstallRollback _failedInstallRollback;
        private readonly IGroupPolicyService _groupPolicyService;
        private readonly IChannelProvider _channelProvider;
        private readonly IChannelsListCache _channelsListCache;
        private readonly ILastUpdateErrorStore _lastUpdateErrorStore;
        private readonly ICommandListener _commandListener;
        private readonly IConfigurationProvider _configurationProvider;
        private readonly ILogger<Engine> _logger;
        private readonly IMsiRetryCooldown _msiRetryCooldown;
        private readonly IPlatformRepository _platformStorage;
        private readonly IPollingGenerator _pollingGenerator;
        private readonly IStateManager _stateManager;
        private readonly ITimeProvider _timeProvider;

        private readonly IUpdateChecker _updateChecker;
        private readonly ITelemetry _telemetry;
        private readonly IPlatformService _platformService;

        /// <summary>How often a heartbeat is recorded even when nothing else triggers one</summary>
        private static readonly TimeSpan PeriodicHeartbeatInterval = TimeSpan.FromHours(6);
        /// <summary>
        /// One-slot gate: a count of 0 means paused. The same object serves as the lock for every
        /// conditional Release, because releasing a SemaphoreSlim past its maximum of 1 throws
        /// SemaphoreFullException.
        /// </summary>
        private SemaphoreSlim _pauseEvent = new SemaphoreSlim(1, 1);
        /// <summary>
        /// 0 means idle and 1 means busy. It is changed only through Interlocked calls, so loop
        /// passes and external commands exclude each other without a lock.
        /// </summary>
        private int _isBusy;
        /// <summary>
        /// Both this flag and the next one feed the heartbeat decision in InstallLatestPlatform.
        /// RunLoop resets them at the start of each run.
        /// </summary>
        private bool _isFirstIteration = true;
        private bool _lastIterationStartedAttempt;
        /// <summary>
        /// DateTime.MinValue makes the periodic heartbeat due on the first check, whatever the
        /// current time.
        /// </summary>
        private DateTime _lastHeartbeatAtUtc = DateTime.MinValue;
        //  Set by RequestManualUpdate; read and cleared by the loop before the next pass
        private int _manualPassRequested;

        /// <summary>
        /// Null until Run is called, and completed by Stop. IsRunning is true only between a Run
        /// and the next completed stop.
        /// </summary>
        protected TaskCompletionSource<bool> _stopSource;
        /// <summary>
        /// Recreated by each Run. RunAsync completes it in its finally block, so it finishes
        /// whether the loop ends by stop or by exception.
        /// </summary>
        private TaskCompletionSource<bool> _loopFinished;

        /// <summary>
        /// Every dependency is required except the change session window, which has a built-in
        /// fallback.
        /// </summary>
        public Engine(IUpdateChecker updateChecker,
                      IPollingGenerator pollingGenerator,
                      IPlatformRepository platformStorage,
                      ICommandListener commandListener,
                      IDelayCoordinator delayCoordinator,
                      IMsiRetryCooldown msiRetryCooldown,
                      IFailedInstallRollback failedInstallRollback,
                      ITelemetry telemetry,
                      IStateManager stateManager,
                      IPlatformService platformService,
                      IConfigurationProvider configurationProvider,
                      IChannelProvider channelProvider,
                      IEngineState engineState,
                      ICoreHostConstants coreHostConstants,
                      IGroupPolicyService groupPolicyService,
                      ITimeProvider timeProvider,
                      ILastUpdateErrorStore lastUpdateErrorStore,
                      ILogger<Engine> logger,
                      IChannelMigrationService channelMigration,
                      IChannelsListCache channelsListCache,
                      IChangeSessionWindow? changeSessionWindow = null)
        {
            _updateChecker = updateChecker;
            _pollingGenerator = pollingGenerator;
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
            _changeSessionWindow = changeSessionWindow ?? new ChangeSessionWindow();
        }

        // A change session window is shown only for an interactive change on macOS
        internal static bool OpensChangeSession(bool interactive, bool isMacOS) => interactive && isMacOS;
        /// <summary>
        /// Each iteration runs one update pass, then waits for the next poll tick or a stop, then
        /// passes through the pause gate.
        /// </summary>
        private async Task RunLoop()
        {
            // The first pass always records a heartbeat
            _isFirstIteration = true;
            _lastIterationStartedAttempt = false;

            // Loop until stopped; a stop is seen at the top of the next iteration
            while (IsRunning)
            {
                // Exchange reads and clears the manual flag in one step. A request that arrives
                // during the pass sets it again and is handled on the following pass rather than
                // lost.
                await this.InstallLatestPlatform(Interlocked.Exchange(ref _manualPassRequested, 0) == 1);

                // Wait for the next poll or a stop
                _ = await Task.WhenAny(this._pollingGenerator.GetNext(), _stopSource?.Task);
                // Taking the slot and giving it straight back makes the loop block here while
                // Pause holds the slot, and pass through otherwise.
                await _pauseEvent.WaitAsync(); // Wait for pause/resume if needed
                _ = _pauseEvent.Release();
            }
        }

        /// <summary>
        /// Sets the flag before SkipWait, so the loop sees the manual request when its wait ends
        /// early.
        /// </summary>
        public void RequestManualUpdate()
        {
            Interlocked.Exchange(ref _manualPassRequested, 1);
            _pollingGenerator.SkipWait();
        }

        public bool IsRunning => _stopSource != null && !_stopSource.Task.IsCompleted;
        /// <summary>
        /// Also reads true in the brief moment when the loop itself holds the slot between
        /// WaitAsync and Release.
        /// </summary>
        public bool IsPaused => _pauseEvent.CurrentCount == 0;
        /// <summary>
        /// Before the first Run there is no loop, so a completed task is returned.
        /// </summary>
        public Task WaitForLoopFinished => this._loopFinished?.Task ?? Task.CompletedTask;

        public void Run()
        {
            this._logger.LogInformation("Started auto-update loop");
            // RunContinuationsAsynchronously keeps awaiters of these sources from running inline
            // on the thread that calls Stop or SetResult.
            this._stopSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            this._loopFinished = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Fire-and-forget. RunAsync catches every exception, logs it and stops, so nothing
            // escapes unobserved.
            _ = Task.Run(async () =>
            {
                // Clears the ambient telemetry span captured from the caller, so spans created by
                // the loop start new traces instead of nesting under Run's caller.
                Activity.Current = null;
                await this.RunAsync();
            });
        }

        private async Task RunAsync()
        {
            try
            {
                // If Pause took the slot before Run, the loop waits here until Resume or Stop
                // releases it.
                await this._pauseEvent.WaitAsync();

                lock (this._pauseEvent)
                {
                    // The count check sits under the lock, so a concurrent Resume or Stop that has
                    // already released the slot does not cause a second release.
                    if (this._pauseEvent.CurrentCount == 0)
                    {
                        _ = this._pauseEvent.Release();
                    }
                }

                // Assert state...
                if (this._engineState.CurrentPlatform != null && this._engineState.CurrentPlatform.Status != PlatformStatus.Completed)
                {
                    // The inconsistent state is only logged; the loop still starts.
                    this._logger.LogError("Invalid current platform status: {_engineState.CurrentPlatform.Status}.", this._engineState.CurrentPlatform.Status);
                }

                await this.RunLoop();
            }
            catch (Exception ex)
            {
                this._logger.LogError(ex, "Unexpected exception");
                // Stopping makes IsRunning false after an unexpected failure, so callers do not
                // see a dead loop as running.
                this.Stop();
            }
            finally
            {
                this._loopFinished?.SetResult(true);
            }
        }

        public void LoadState(bool perUser)
        {
            using var activity = this._telemetry.StartActivity("Updater.LoadState");
            // Restores both platforms from persistent storage. Either can be null, for example
            // when nothing is installed or no install is pending.
            this._engineState.CurrentPlatform = this._platformStorage.GetCurrentPlatform();
            this._engineState.TargetPlatform = this._platformStorage.GetTargetPlatform();
            // LoadStatus may be null. The null-conditional call then tags a null value instead of
            // throwing.
            activity?.SetTag("StateFileStatus", this._stateManager.LoadStatus?.ToString());
            activity?.SetTag("StateKeyCount", this._stateManager.KeyCount);

            if (this._engineState.TargetPlatform != null &&
                this._engineState.TargetPlatform.Status == PlatformStatus.Restarting)
            {
                // If the target platform was in restarting state, most-likely it means an Updater self-update previously
                // occurred and was interrupted: we resumed using the old version
                string targetUpdaterVersion = this._engineState.TargetPlatform.UpdaterVersion;
                string activeUpdaterVersion = this._coreHostConstants.GetUpdaterVersion();

                // For example, a target recorded with updater 2.0 while 1.9 is still running means
                // the restart into the new updater did not take effect.
                if (targetUpdaterVersion != activeUpdaterVersion)
                {
                    // Mark the target platform as failed and clear it, so it can be targeted again
                    string uniqueStateKey = Platform.Platform.GetUniqueStateKey(this._engineState.TargetPlatform.PlatformVersion);
                    this._stateManager.AddKeyData(uniqueStateKey, PlatformStatus.Error.ToString());

                    // Count the failed self-update against this updater version's retry cooldown
                    this._msiRetryCooldown.RecordFailure(targetUpdaterVersion);
                    this._lastUpdateErrorStore.RecordFailure(
                        "UPDATER_ERROR",
                        $"Updater self-update to {targetUpdaterVersion} did not complete (version mismatch after restart)",
                        this._engineState.TargetPlatform.PlatformVersion);
                    this._logger.LogWarning(
                        "Cancelling target platform install due to updater version mismatch after restart (target: {targetUpdaterVersion} active: {activeUpdaterVersion})",
                        targetUpdaterVersion, activeUpdaterVersion);

                    // Cancelling and then clearing the target lets the loop choose a candidate
                    // afresh. AllowPostponeUpdgrade is called after every cleared target in this
                    // class.
                    this._engineState.TargetPlatform.CancelOperation();
                    this.SetTargetPlatform(null);

                    this._delayCoordinator.AllowPostponeUpdgrade();
                }
            }
        }

        /// <summary>
        /// If Run was never called, _stopSource is null and the comparison with false fails, so
        /// nothing is logged. The gate is still released.
        /// </summary>
        public void Stop()
        {
            this._logger.LogTrace("Stop");

            if (this._stopSource?.TrySetResult(true) == false)
            {
                this._logger.LogWarning("Already stopped");
            }

            // Release the pause gate so a paused loop can see the stop
            lock (this._pauseEvent)
            {
                if (this._pauseEvent.CurrentCount == 0)
                {
                    _ = this._pauseEvent.Release();
                }
            }
        }

        /// <summary>
        /// If the slot is already taken, this returns at once. Otherwise it may wait until the loop
        /// returns the slot it holds briefly after each poll.
        /// </summary>
        public async Task Pause()
        {
            // Take the gate so the loop waits before its next pass
            if (this._pauseEvent.CurrentCount > 0)
            {
                await this._pauseEvent.WaitAsync();
            }
        }

        public Task Resume()
        {
            // Releases only when the slot is taken, so Resume on an engine that is not paused does
            // nothing.
            lock (this._pauseEvent)
            {
                if (this._pauseEvent.CurrentCount == 0)
                {
                    _ = this._pauseEvent.Release();
                }
            }

            return Task.CompletedTask;
        }

        public bool IsBusy => Volatile.Read(ref _isBusy) == 1;

        /// <summary>
        /// Returns true only for the caller that moves the flag from 0 to 1. Every successful
        /// caller must later call ExitBusyState, which in this class always happens in a finally
        /// block.
        /// </summary>
        public bool TryEnterBusyState() => Interlocked.CompareExchange(ref _isBusy, 1, 0) == 0;

        public void ExitBusyState() => Interlocked.Exchange(ref _isBusy, 0);

        /// <summary>
        /// Keeps the in-memory target and the persisted target version in step. A null target
        /// persists a null version.
        /// </summary>
        private void SetTargetPlatform(IPlatform targetPlatform)
        {
            this._engineState.TargetPlatform = targetPlatform;
            this._platformStorage.SetTargetPlatformVersion(this._engineState.TargetPlatform?.PlatformVersion);
        }

        /// <summary>
        /// One loop pass. It decides on and records a heartbeat, takes the busy flag, applies group
        /// policy, checks for an update and installs the chosen candidate. The bool marks a pass
        /// triggered by RequestManualUpdate.
        /// </summary>
        internal async Task InstallLatestPlatform(bool isManual = false)
        {
            // A heartbeat is recorded for manual passes, the first pass, the pass after an install attempt, and periodically
            var now = this._timeProvider.UtcNow;
            // For example, with the last heartbeat at 00:00 and now at 06:00, the gap equals the
            // six-hour interval, so a periodic heartbeat is due.
            bool periodicDue = (now - this._lastHeartbeatAtUtc) >= PeriodicHeartbeatInterval;
            bool recordHeartbeat = isManual || this._isFirstIteration || this._lastIterationStartedAttempt || periodicDue;
            // The reasons rank Manual, then LoopStart, then PostAttempt, then Periodic. A manual
            // pass on the first iteration is therefore tagged Manual.
            var heartbeatReason = isManual ? "Manual" : this._isFirstIteration ? "LoopStart"
                : this._lastIterationStartedAttempt ? "PostAttempt" : periodicDue ? "Periodic" : null;
            // Cleared before the busy check, so a first pass that is skipped because the engine is
            // busy still counts as the loop start.
            this._isFirstIteration = false;
            bool startedAttempt = false;
            if (recordHeartbeat)
            {
                // The timestamp moves even if the pass is skipped later, which restarts the
                // six-hour interval.
                this._lastHeartbeatAtUtc = now;
            }

            var heartbeatActivity = recordHeartbeat
                ? this._telemetry.StartActivity("Updater.AutoUpdateHeartbeat") : null;
            heartbeatActivity?.SetTag("Reason", heartbeatReason);
            try
            {
                // Another operation holds the engine. The whole pass is skipped and the heartbeat
                // span is tagged as skipped.
                if (!this.TryEnterBusyState())
                {
                    heartbeatActivity?.SetTag("Skipped", true);
                    if (isManual)
                    {
                        this._logger.LogWarning("Manual update requested while the engine is busy; deferred to the next pass");
                        //  Keep the manual request for the next pass
                        Interlocked.Exchange(ref _manualPassRequested, 1);
                    }

                    // This return still runs the outer finally, which records that no attempt
                    // started and disposes the heartbeat span.
                    return;
                }

                try
                {
                    this._logger.LogTrace("InstallLatestPlatform");

                    // An in-flight candidate above the current group policy ceiling is abandoned
                    if (this._engineState.CurrentPlatform != null && this._engineState.TargetPlatform is { } candidateAboveCeiling &&
                        this.IsAboveMaxAllowedVersion(candidateAboveCeiling))
                    {
                        this._logger.LogTrace("Canceling in-progress install for platform {platformVersion}", candidateAboveCeiling.PlatformVersion);
                        // This is done only when a current platform exists, so a pending first
                        // install is never abandoned here. Clearing the target lets the check
                        // below choose a fresh candidate.
                        candidateAboveCeiling.CancelOperation();
                        this.SetTargetPlatform(null);
                        this._delayCoordinator.AllowPostponeUpdgrade();
                    }

                    // Only a target in Verifying or Checking, with a platform already installed,
                    // counts as in progress. A Downloading or Delayed target is therefore stopped
                    // by the policy.
                    bool installInProgress = this._engineState.TargetPlatform?.Status is PlatformStatus.Verifying or PlatformStatus.Checking
                        && this._engineState.CurrentPlatform != null;
                    // Manual passes ignore the policy. Only an explicit true result disables
                    // auto-update.
                    bool autoUpdateDisabled = !isManual && this._groupPolicyService.GetAutoUpdateDisabled() == true;

                    // An install already in progress keeps running even when the GPO disables auto-update
                    if (!installInProgress && autoUpdateDisabled)
                    {
                        this._logger.LogTrace("AutoUpdateDisabled GPO is set; skipping auto-update");
                        heartbeatActivity?.SetTag("AutoUpdateDisabled", true);
                        return;
                    }

                    if (isManual && this._engineState.CurrentPlatform == null)
                    {
                        this._logger.LogWarning("Manual update requested with no platform installed; a trigger must never turn into a first install");
                        return;
                    }

                    // Calls the core check directly because this pass already holds the busy flag.
                    // CheckForUpdate would try to take the flag again and get EngineBusy.
                    var result = await this.CheckForUpdateCore();
                    var candidatePlatform = result.Candidate;
                    // Logs only whether a target exists, not the target's status.
                    this._logger.LogTrace("isInstallInProgress: {isInstallInProgress}", this._engineState.TargetPlatform != null);

                    // Only an available update (or the first install) runs an install
                    if (candidatePlatform is not null
                        && result.Outcome is UpdateCheckOutcome.Available or UpdateCheckOutcome.NoPlatformInstalled)
                    {
                        this._logger.LogTrace("Install triggered for platform {platformVersion}", candidatePlatform.PlatformVersion);

                        // The in-progress target is kept unless the candidate is newer; a newer candidate cancels it
                        var targetPlatform = this._engineState.TargetPlatform;
                        if (targetPlatform != null)
                        {
                            // Example with auto-update enabled: a target of 2.0 and a candidate of
                            // 2.1 compare below zero, so 2.0 is cancelled and 2.1 is installed. A
                            // target of 2.1 against a candidate of 2.0 keeps 2.1. Versions that
                            // cannot be compared keep the target. With auto-update disabled, which
                            // can only reach here while an install is in progress, a newer
                            // candidate still keeps the target. Equal versions take neither
                            // branch, so the fresh candidate object replaces the target without a
                            // cancel.
                            if (!VersionUtils.TryCompare(targetPlatform.PlatformVersion, candidatePlatform.PlatformVersion, out var comparison, this._logger)
                                || comparison > 0 || (comparison < 0 && autoUpdateDisabled))
                            {
                                candidatePlatform = targetPlatform;
                            }
                            else if (comparison < 0)
                            {
                                this._logger.LogTrace("Canceling in-progress install for platform {platformVersion}", targetPlatform.PlatformVersion);
                                targetPlatform.CancelOperation();
                            }
                        }

                        // Ends the heartbeat span before the install span starts. Setting it to
                        // null stops the outer finally from disposing it a second time.
                        heartbeatActivity?.Dispose();
                        heartbeatActivity = null;
                        // With no ambient span, the install span starts a trace of its own instead
                        // of nesting under the heartbeat.
                        Activity.Current = null;

                        using (var innerActivity = this._telemetry.StartActivity("Updater.InstallLatestPlatform"))
                        {
                            innerActivity?.SetTag("Trigger", isManual ? "Manual" : "Auto");

                            if (isManual)
                            {
                                // A manual trigger lifts any delay window for this install.
                                this._delayCoordinator.ForceAllow();

                                //  Manual triggers clear the retry backoff of a failed platform
                                if (candidatePlatform.Status == PlatformStatus.Error)
                                {
                                    this._msiRetryCooldown.ForceRetry();
                                }

                                //  A staged candidate is prepared for the unattended install
                                if (candidatePlatform.Status == PlatformStatus.UpdateReady)
                                {
                                    candidatePlatform.PrepareUnattendedInstall();
                                }
                            }

                            // Persisting the target before the install lets an interrupted
                            // install, such as a restart for self-update, be found again by
                            // LoadState.
                            this.SetTargetPlatform(candidatePlatform);
                            // Set only once an install is really launched. The next pass then
                            // records a PostAttempt heartbeat.
                            startedAttempt = true;
                            await candidatePlatform.InstallPlatform(this._engineState.CurrentPlatform, true, false, string.Empty);

                            // The install result is read from the platform's status rather than
                            // from a return value.
                            var resultStatus = candidatePlatform.Status;
                            innerActivity?.SetTag("PlatformStatus", resultStatus.ToString());

                            if (resultStatus == PlatformStatus.Restarting)
                            {
                                this._logger.LogTrace("Restarting");
                                // Stopping ends the loop before the Updater restarts. The target
                                // is left set so the next start can find it.
                                this.Stop();
                                return;
                            }

                            if (resultStatus == PlatformStatus.Downloading)
                            {
                                this._logger.LogTrace("Downloading");
                                // The target stays set. The next pass finds it again and keeps it
                                // unless a newer candidate appears.
                                return;
                            }

                            if (resultStatus == PlatformStatus.Delayed)
                            {
                                // The delay is recorded with the delay coordinator, and the target
                                // stays set for a later pass.
                                this._delayCoordinator.EnableDelay();
                                this._logger.LogTrace("Delayed");
                                return;
                            }

                            if (resultStatus == PlatformStatus.UpdateReady)
                            {
                                // Staged: waits for the unattended update
                                this._logger.LogTrace("Update ready");
                                return;
                            }

                            // Any other status, including Completed and Error, is committed or
                            // rolled back here.
                            this.FinalizeCandidatePlatform(candidatePlatform);
                        }
                    }
                }
                finally
                {
                    // The busy flag is released before the outer finally records the attempt.
                    this.ExitBusyState();
                }
            }
            finally
            {
                // Set on every exit path. Early returns before an install leave it false.
                this._lastIterationStartedAttempt = startedAttempt;
                heartbeatActivity?.Dispose();
            }
        }

        /// <summary>
        /// Public entry point for a check alone. It takes the busy flag itself, so it never
        /// overlaps a pass, an install or a change.
        /// </summary>
        public async Task<UpdateCheckResult> CheckForUpdate()
        {
            // The check is refused while the engine is busy
            if (!this.TryEnterBusyState())
            {
                this._logger.LogTrace("Update check refused: the engine is busy");
                return new UpdateCheckResult(UpdateCheckOutcome.EngineBusy, null);
            }

            try
            {
                return await this.CheckForUpdateCore();
            }
            finally
            {
                this.ExitBusyState();
            }
        }

        /// <summary>
        /// The actual check logic. Retrieval failures are returned as a structured result instead of thrown
        /// </summary>
        private async Task<UpdateCheckResult> CheckForUpdateCore()
        {
            // Refresh the cached channels list
            await this._channelsListCache.InvalidateAsync();

            await this._channelMigration.MigrateAsync();

            var retrieval = await this._updateChecker.GetPlatform();
            var candidatePlatform = retrieval.Platform;

            if (candidatePlatform == null)
            {
                if (retrieval.Error == PlatformRetrievalError.SignatureValidationFailed)
                {
                    this._logger.LogError("Platform retrieval failed due to signature validation");
                }

                // Any retrieval error not listed maps to Failed. The candidate is null in all of
                // these results.
                return new UpdateCheckResult(
                    retrieval.Error switch
                    {
                        PlatformRetrievalError.AlreadyUpToDate => UpdateCheckOutcome.UpToDate,
                        PlatformRetrievalError.PolicyCapped => UpdateCheckOutcome.PolicyCapped,
                        PlatformRetrievalError.SignatureValidationFailed => UpdateCheckOutcome.SignatureValidationFailed,
                        _ => UpdateCheckOutcome.Failed,
                    }, null);
            }

            // The fallback stands for no installed version, so a valid candidate compares as
            // newer. For example, with nothing installed and a candidate of 1.2.0 the comparison
            // is below zero and the result is NoPlatformInstalled.
            var currentPlatformVersion = this._engineState.CurrentPlatform?.PlatformVersion ?? "0.0.0-0";

            this._logger.LogTrace("CurrentPlatform: {currentPlatformVersion} CandidatePlatform: {candidatePlatformVersion}",
                currentPlatformVersion, candidatePlatform.PlatformVersion);
            if (!VersionUtils.TryCompare(currentPlatformVersion, candidatePlatform.PlatformVersion, out var comparison, this._logger))
            {
                return new UpdateCheckResult(UpdateCheckOutcome.VersionComparisonFailed, candidatePlatform);
            }

            // For example, a current of 2.0 against a candidate of 2.0 gives UpToDate, and against
            // 2.1 gives Available. A newer candidate with no current platform gives
            // NoPlatformInstalled.
            return comparison >= 0
                ? new UpdateCheckResult(UpdateCheckOutcome.UpToDate, candidatePlatform)
                : new UpdateCheckResult(this._engineState.CurrentPlatform is null ? UpdateCheckOutcome.NoPlatformInstalled : UpdateCheckOutcome.Available, candidatePlatform);
        }

        /// <summary>
        /// True when the target platform is above the group policy's MaxAllowedVersion
        /// </summary>
        private bool IsAboveMaxAllowedVersion(IPlatform target)
        {
            var maxAllowedVersion = this._groupPolicyService.GetMaxAllowedVersion();
            if (string.IsNullOrWhiteSpace(maxAllowedVersion))
            {
                return false;
            }

            if (!VersionUtils.TryCompare(target.PlatformVersion, maxAllowedVersion, out var comparison, this._logger) || comparison <= 0)
            {
                return false;
            }

            this._logger.LogWarning("Staged platform {platformVersion} is above MaxAllowedVersion {maxAllowedVersion}; abandoning it", target.PlatformVersion, maxAllowedVersion);
            return true;
        }

        /// <summary>
        /// Every status other than Completed counts as a failure here. The callers in this class
        /// return earlier for Restarting and Downloading, and the loop also returns earlier for
        /// Delayed and UpdateReady.
        /// </summary>
        private void FinalizeCandidatePlatform(IPlatform candidatePlatform)
        {
            if (candidatePlatform.Status != PlatformStatus.Completed)
            {
                // Clear the target platform if the install failed
                this._logger.LogError("Cannot install platform {candidatePlatformVersion}", candidatePlatform.PlatformVersion);

                // Only the Error status is recorded in the last-error store. Other non-completed
                // statuses just clear the target.
                if (candidatePlatform.Status == PlatformStatus.Error)
                {
                    // Record the failure, attributed to the installer when it reported it
                    var installerReported = candidatePlatform.LastInstallErrorFromInstaller;
                    // For example, a failed 3.0 install reported by the installer is stored as
                    // INSTALLER_ERROR with the message "Update to platform 3.0 failed (reported by
                    // the installer)".
                    _lastUpdateErrorStore.RecordFailure(
                        installerReported ? "INSTALLER_ERROR" : "UPDATER_ERROR",
                        "Update to platform " + candidatePlatform.PlatformVersion + " failed" + (installerReported ? " (reported by the installer)" : string.Empty),
                        candidatePlatform.PlatformVersion);
                }

                SetTargetPlatform(null);
                _delayCoordinator.AllowPostponeUpdgrade();
            }
            else
            {
                // On success the stored error is cleared, the candidate becomes current, the
                // target is cleared, the retry cooldown for its updater version is reset and the
                // new current version is persisted.
                _lastUpdateErrorStore.Clear();
                this._engineState.CurrentPlatform = candidatePlatform;
                SetTargetPlatform(null);
                this._delayCoordinator.AllowPostponeUpdgrade();

                // A version that finally succeeds resets its retry markers
                int previousFailures = this._msiRetryCooldown.GetFailureCount(candidatePlatform.UpdaterVersion);
                if (previousFailures > 0)
                {
                    this._logger.LogTrace(
                        "Platform install succeeded after {MsiFailureCount} previous MSI failure(s) for updater {UpdaterVersion}",
                        previousFailures, candidatePlatform.UpdaterVersion);
                }

                _msiRetryCooldown.Reset(candidatePlatform.UpdaterVersion);
                this._platformStorage.SetCurrentPlatformVersion(candidatePlatform.PlatformVersion);
            }
        }

        /// <summary>
        /// A saved caller ID, written before a restart during an interactive first install, marks a
        /// first install as still pending.
        /// </summary>
        public bool IsFirstInstallPending() => !string.IsNullOrEmpty(this._stateManager.GetKeyData(ENGINE_FIRST_INSTALL_CALLERID));

        /// <summary>
        /// Interactive first install. It retrieves the platform directly, without the cache refresh
        /// or version comparison of CheckForUpdateCore, and installs it with no current platform.
        /// </summary>
        public async Task<int> PerformInteractiveInstall(string callerId)
        {
            using var activity = this._telemetry.StartActivity("Updater.PerformInteractiveInstall");
            // Each return assigns this variable, so the finally block can write the real exit code
            // onto the span.
            var exitCode = (int)ExitCodes.SUCCESS;
            try
            {
                if (!this.TryEnterBusyState())
                {
                    exitCode = (int)ExitCodes.ENGINE_BUSY;
                    return exitCode;
                }

                try
                {
                    // Retrieve the platform to install
                    var result = await this._updateChecker.GetPlatform();
                    if (result.Platform == null)
                    {
                        // A failed signature check gets a code of its own. Every other retrieval
                        // failure reports NO_PLATFORM.
                        return exitCode = (result.Error == PlatformRetrievalError.SignatureValidationFailed
                            ? (int)ExitCodes.SIGNATURE_VALIDATION_FAILED
                            : (int)ExitCodes.NO_PLATFORM);
                    }

                    var candidatePlatform = result.Platform;

                    // Without a callerId, fall back to the one saved before an Updater restart
                    if (callerId == null)
                    {
                        // A null caller ID means this call resumes after an Updater restart. The
                        // ID saved before the restart is used instead.
                        callerId = this._stateManager.GetKeyData(ENGINE_FIRST_INSTALL_CALLERID);
                        if (string.IsNullOrEmpty(callerId))
                        {
                            this._logger.LogError("Can't find saved callerId after Updater update");
                            return exitCode = (int)ExitCodes.ERROR;
                        }
                    }

                    // The current platform is passed as null because this is a first install.
                    await candidatePlatform.InstallPlatform(null, true, true, callerId);

                    var status = candidatePlatform.Status;
                    if (status == PlatformStatus.Error)
                    {
                        try
                        {
                            // The rollback request sits in finally, so it is made even if the
                            // cleanup throws.
                            await this._platformService.CleanupAfterUninstall(candidatePlatform.InstallerVersion);
                        }
                        finally
                        {
                            this._failedInstallRollback.RequestRollback(candidatePlatform.LastInstallErrorFromInstaller
                                ? "interactive first install: the Installer reported a failure"
                                : "interactive first install failed");
                        }

                        // The exit code tells whether the installer itself reported the failure.
                        return exitCode = candidatePlatform.LastInstallErrorFromInstaller
                            ? (int)ExitCodes.INSTALLER_ERROR
                            : (int)ExitCodes.ERROR;
                    }

                    if (status == PlatformStatus.Restarting)
                    {
                        // Save the callerId so the first install can finish after the restart
                        this._logger.LogTrace("Restarting");
                        // The caller ID is saved before stopping, so the resumed install after the
                        // restart can find it.
                        this._stateManager.AddKeyData(ENGINE_FIRST_INSTALL_CALLERID, callerId);
                        this.Stop();
                        return exitCode = (int)ExitCodes.RESTARTING;
                    }

                    // A completed first install clears the marker, so IsFirstInstallPending turns
                    // false.
                    this._stateManager.RemoveKeyData(ENGINE_FIRST_INSTALL_CALLERID);
                    this._engineState.CurrentPlatform = candidatePlatform;
                    this._platformStorage.SetCurrentPlatformVersion(candidatePlatform.PlatformVersion);
                    return exitCode = (int)ExitCodes.SUCCESS;
                }
                finally
                {
                    this.ExitBusyState();
                }
            }
            finally
            {
                AnnotateInstallActivity(activity, exitCode);
            }
        }

        /// <summary>
        /// Silent first install. The restarted flag is passed through to InstallPlatform and also
        /// decides whether a failure requests a rollback.
        /// </summary>
        public async Task<int> PerformSilentInstall(bool restarted)
        {
            using var activity = this._telemetry.StartActivity("Updater.PerformSilentInstall");
            activity?.SetTag("Restarted", restarted);
            var exitCode = (int)ExitCodes.SUCCESS;
            try
            {
                if (!this.TryEnterBusyState())
                {
                    exitCode = (int)ExitCodes.ENGINE_BUSY;
                    return exitCode;
                }

                try
                {
                    // Retrieve the platform to install
                    var result = await this._updateChecker.GetPlatform();
                    if (result.Platform == null)
                    {
                        return exitCode = result.Error == PlatformRetrievalError.SignatureValidationFailed
                                ? (int)ExitCodes.SIGNATURE_VALIDATION_FAILED
                                : (int)ExitCodes.NO_PLATFORM;
                    }

                    var candidatePlatform = result.Platform;

                    // Install the candidate platform
                    await candidatePlatform.InstallPlatform(null, restarted, false, string.Empty);

                    var status = candidatePlatform.Status;
                    if (status == PlatformStatus.Error)
                    {
                        try
                        {
                            // Cleanup runs on every failure. Rollback is additionally requested
                            // only when resuming after a restart.
                            await this._platformService.CleanupAfterUninstall(candidatePlatform.InstallerVersion);
                        }
                        finally
                        {
                            //  Only a resumed install requests a rollback
                            if (restarted)
                            {
                                this._failedInstallRollback.RequestRollback(candidatePlatform.LastInstallErrorFromInstaller
                                    ? "silent first install resume: the Installer reported a failure"
                                    : "silent first install resume failed");
                            }
                        }

                        return exitCode = candidatePlatform.LastInstallErrorFromInstaller
                                       ? (int)ExitCodes.INSTALLER_ERROR
                                       : (int)ExitCodes.ERROR;
                    }

                    if (status == PlatformStatus.Restarting)
                    {
                        // Self-update required
                        this._logger.LogTrace("Restarting");
                        // No caller ID is saved here, so the first-install marker is left as it
                        // is.
                        this.Stop();
                        return exitCode = (int)ExitCodes.RESTARTING;
                    }

                    //  The first install is complete: clear any pending first-install marker
                    this._stateManager.RemoveKeyData(ENGINE_FIRST_INSTALL_CALLERID);

                    // Only the current platform is set and persisted. The target platform is not
                    // touched by either first-install path.
                    this._engineState.CurrentPlatform = candidatePlatform;
                    this._platformStorage.SetCurrentPlatformVersion(candidatePlatform.PlatformVersion);
                    return exitCode = (int)ExitCodes.SUCCESS;
                }
                finally
                {
                    this.ExitBusyState();
                }
            }
            finally
            {
                AnnotateInstallActivity(activity, exitCode);
            }
        }

        // The outcome is a returned code, not a thrown exception, so the exit code is annotated onto the span;
        // a non-SUCCESS code also marks the span as an error
        private static void AnnotateInstallActivity(Activity? activity, int exitCode)
        {
            if (activity == null)
            {
                return;
            }

            activity.SetTag("ExitCode", exitCode);
            activity.SetTag("ExitCodeName", ((ExitCodes)exitCode).ToString());
            if (exitCode != (int)ExitCodes.SUCCESS)
            {
                activity.SetStatus(ActivityStatusCode.Error, ((ExitCodes)exitCode).ToString());
            }
        }

        /// <summary>
        /// Installs the target already staged by the loop. tcsStarted may be null, and each path
        /// sets it at most once.
        /// </summary>
        public async Task PerformUnattendedUpdate(TaskCompletionSource<ExitCodes> tcsStarted)
        {
            // The caller learns through tcsStarted whether the update started; only a staged candidate can start here
            if (!this.TryEnterBusyState())
            {
                tcsStarted?.SetResult(ExitCodes.ENGINE_BUSY);
                return;
            }

            try
            {
                var candidatePlatform = this._engineState.TargetPlatform;
                // Only a target in UpdateReady can start, meaning one the loop left staged.
                if (candidatePlatform == null || candidatePlatform.Status != PlatformStatus.UpdateReady)
                {
                    tcsStarted?.SetResult(ExitCodes.ERROR);
                    return;
                }

                // The candidate is prepared and any delay is lifted before the caller is told the
                // install started.
                candidatePlatform.PrepareUnattendedInstall();
                this._delayCoordinator.ForceAllow();
                // The result is set before the install runs, so the caller is not kept waiting for
                // the whole install.
                tcsStarted?.SetResult(ExitCodes.SUCCESS);

                await candidatePlatform.InstallPlatform(this._engineState.CurrentPlatform, false, false, string.Empty);

                var resultStatus = candidatePlatform.Status;
                if (resultStatus == PlatformStatus.Restarting)
                {
                    this._logger.LogTrace("Restarting");
                    this.Stop();
                    return;
                }

                // These statuses keep the target set for a later pass. Any other status, Error and
                // Completed included, goes to FinalizeCandidatePlatform.
                if (resultStatus is PlatformStatus.Downloading or PlatformStatus.Delayed)
                {
                    this._logger.LogTrace("{resultStatus}", resultStatus);
                    return;
                }

                this.FinalizeCandidatePlatform(candidatePlatform);
            }
            finally
            {
                this.ExitBusyState();
            }
        }

        /// <summary>
        /// Uninstalls the platform under the busy flag. At most one platform is removed: the
        /// current one if it exists, otherwise the pending target.
        /// </summary>
        public async Task<int> PerformUninstall(bool interactive, string callerId)
        {
            if (!this.TryEnterBusyState())
            {
                return (int)ExitCodes.ENGINE_BUSY;
            }

            try
            {
                // Pause the loop so no poll pass runs while the platform is being removed
                if (this.IsRunning)
                {
                    this._logger.LogTrace("Pausing engine");
                    // Besides the busy flag, pausing holds the loop at its gate after the next
                    // poll wakes it.
                    await this.Pause();
                }

                // Refresh the channels list, best effort: a failed refresh must not block the uninstall
                await this._channelsListCache.InvalidateAsync();
                try
                {
                    var config = this._configurationProvider.GetConfiguration();
                    _ = await this._channelProvider.EnsureUpToDate(config.ChannelName, config.ChannelsDownloadURL);
                }
                catch (Exception ex)
                {
                    this._logger.LogWarning(ex, "Channel refresh failed before uninstall, continuing without it");
                }

                if (this._engineState.CurrentPlatform != null)
                {
                    this._logger.LogTrace("Uninstall existing platform {currentPlatformVersion}", this._engineState.CurrentPlatform.PlatformVersion);
                    if (!await this._platformService.UninstallPlatform(this._engineState.CurrentPlatform, interactive, callerId))
                    {
                        // Returning here still runs the finally block, so the busy flag is
                        // released.
                        return (int)ExitCodes.ERROR;
                    }
                }
                else if (this._engineState.TargetPlatform != null)
                {
                    this._logger.LogTrace("Uninstall target platform {targetPlatformVersion}", this._engineState.TargetPlatform.PlatformVersion);
                    if (!await this._platformService.UninstallPlatform(this._engineState.TargetPlatform, interactive, callerId))
                    {
                        return (int)ExitCodes.ERROR;
                    }
                }
                else
                {
                    this._logger.LogTrace("No existing platform to uninstall");
                }
            }
            finally
            {
                this.ExitBusyState();
            }

            return (int)ExitCodes.SUCCESS;
        }

        /// <summary>
        /// Changes the installed platform under the busy flag. The channels cache and channel list
        /// are refreshed first, and a delayed target is settled before the change.
        /// </summary>
        public async Task<int> PerformChange(bool interactive, string callerId)
        {
            if (!this.TryEnterBusyState())
            {
                return (int)ExitCodes.ENGINE_BUSY;
            }

            //  When the change session changed the channel, the loop polls right away
            bool channelChanged = false;
            try
            {
                // Refresh the cached channels list
                await this._channelsListCache.InvalidateAsync();
                var configuration = this._configurationProvider.GetConfiguration();
                // Unlike in PerformUninstall, a failure here is not caught and ends the change
                // with an exception.
                _ = await this._channelProvider.EnsureUpToDate(configuration.ChannelName, configuration.ChannelsDownloadURL);

                // If a target platform exists and its install was delayed it must be unblocked, the channel change flow
                // leverages the platform defined in the current platform
                if (this._engineState.TargetPlatform != null)
                {
                    this._logger.LogTrace("Modifying target platform: {targetPlatformVersion}", this._engineState.TargetPlatform.PlatformVersion);
                    // The delayed target is installed at once, and FinalizeCandidatePlatform then
                    // either promotes it or clears it. The change below therefore acts on whatever
                    // is current afterwards.
                    if (this._engineState.TargetPlatform.Status == PlatformStatus.Delayed)
                    {
                        this._delayCoordinator.ForceAllow();
                        await this._engineState.TargetPlatform.InstallPlatform(this._engineState.CurrentPlatform, false, false, string.Empty);
                        this.FinalizeCandidatePlatform(this._engineState.TargetPlatform);
                    }
                }

                // Modify the current platform
                if (this._engineState.CurrentPlatform == null)
                {
                    this._logger.LogTrace("No platform to change!");
                    // This returns before the window is opened, so there is nothing to close.
                    return (int)ExitCodes.NO_CURRENT_PLATFORM;
                }

                this._logger.LogTrace("Modifying current platform: {currentPlatformVersion}", this._engineState.CurrentPlatform.PlatformVersion);

                // Only an interactive change on macOS opens the change session window
                var openWindow = OpensChangeSession(interactive, RuntimeInformation.IsOSPlatform(OSPlatform.OSX));
                if (openWindow)
                {
                    this._changeSessionWindow.Open();
                }

                try
                {
                    // The result of ChangePlatform is discarded. Any completed call returns
                    // SUCCESS.
                    _ = await this._platformService.ChangePlatform(this._engineState.CurrentPlatform, interactive, callerId);
                }
                finally
                {
                    if (openWindow)
                    {
                        this._changeSessionWindow.Close();
                    }

                    // Reading the channel in finally detects a channel change even when
                    // ChangePlatform throws. The comparison is ordinal, so names differing only in
                    // case count as a change.
                    string channelAfter = this._configurationProvider.GetConfiguration().ChannelName;
                    channelChanged = !string.Equals(configuration.ChannelName, channelAfter, StringComparison.Ordinal);
                    Activity.Current?.SetTag("ChannelBefore", configuration.ChannelName);
                    Activity.Current?.SetTag("ChannelAfter", channelAfter);
                }

                return (int)ExitCodes.SUCCESS;
            }
            finally
            {
                this.ExitBusyState();
                // SkipWait comes after the busy flag is released, so the loop pass it wakes can
                // take the flag.
                if (channelChanged)
                {
                    this._logger.LogInformation("Channel changed during the change session; polling now");
                    this._pollingGenerator.SkipWait();
                }
            }
        }
    }
}
