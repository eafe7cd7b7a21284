/*
 * Runs the auto-update loop as a state machine whose handlers all go through LoopInbox, so the
 * loop fields below change under one lock and never at the same time. Run marks a pass due and
 * hands a LoopPass to the startPass delegate. The pass reports back through PassEnded, which
 * either arms the next poll or, if a pass became due meanwhile, starts it at once. Pause and an
 * uninstall work slot park the loop, a held work slot queues signals and drops state reloads, and
 * Publish copies loop, parked and work-slot changes into the shared snapshot.
 */
using Microsoft.Extensions.Logging;

using UiPath.Connected.Updater.Core.Delay;
using UiPath.Connected.Updater.Core.Engine.Polling;

namespace UiPath.Connected.Updater.Core.Engine;

internal sealed class EngineLoop
{
    private readonly IEngineState _engineState;
    private readonly IPollingGenerator _pollingGenerator;
    private readonly IDelayCoordinator _delayCoordinator;
    private readonly IMsiRetryCooldown _msiRetryCooldown;
    private readonly ILogger _logger;
    private readonly Action<bool> _loadState;
    private readonly Action<LoopPass> _startPass;
    /// <summary>
    /// Send handlers run inline for the caller; Post handlers may wait until the current handler
    /// returns.
    /// </summary>
    private readonly LoopInbox _inbox;

    // All mutable state below is touched only from the inbox handlers.
    private LoopState _loop;
    /// <summary>
    /// Bumped on each Run; poll continuations carry the value they were armed with, so a poll armed
    /// before a Stop and Run is ignored.
    /// </summary>
    private int _generation;
    private bool _parked;
    /// <summary>
    /// Records a pass that is owed but could not start yet, such as while parked or while the
    /// previous pass is still in flight.
    /// </summary>
    private bool _passDue;
    private bool _passInFlight;
    private bool _firstOfRun;
    private bool _manualRequested;
    private WorkKind? _workHolder;
    /// <summary>
    /// Signals from SkipDelay and CheckNow that arrived while the work slot was held; EndWork
    /// drains them.
    /// </summary>
    private readonly Queue<Action> _waitingSignals = new();

    /// <summary>
    /// Starts completed so Finished does not block before the first Run; volatile because Finished
    /// is read outside the inbox lock.
    /// </summary>
    private volatile TaskCompletionSource<bool> _finished = NewFinished(completed: true);

    public EngineLoop(
        IEngineState engineState,
        IPollingGenerator pollingGenerator,
        IDelayCoordinator delayCoordinator,
        IMsiRetryCooldown msiRetryCooldown,
        ILogger logger,
        Action<bool> loadState,
        Action<LoopPass> startPass)
    {
        _engineState = engineState;
        _pollingGenerator = pollingGenerator;
        _delayCoordinator = delayCoordinator;
        _msiRetryCooldown = msiRetryCooldown;
        _logger = logger;
        _loadState = loadState;
        _startPass = startPass;
        _inbox = new LoopInbox(logger);
    }

    public Task Finished => _finished.Task;

    public void Run() => _inbox.Send(OnRun);

    public void Stop() => _inbox.Send(OnStop);

    public void Pause() => _inbox.Send(OnPause);

    public void Resume() => _inbox.Send(OnResume);

    /// <summary>
    /// Uses Post rather than Send: if a pass ends synchronously inside startPass, this call comes
    /// from a thread already inside a handler, where Send would throw, and Post queues it until
    /// that handler returns.
    /// </summary>
    public void PassEnded(Exception? error) => _inbox.Post(() => OnPassEnded(error));

    /// <summary>
    /// Returns false when the slot is already held; only one kind can hold it at a time.
    /// </summary>
    public bool BeginWork(WorkKind kind) => _inbox.Send(() => OnBeginWork(kind));

    public void EndWork(WorkFollowUp followUp = WorkFollowUp.None) => _inbox.Send(() => OnEndWork(followUp));

    public void RequestManualPass() => _inbox.Send(OnRequestManualPass);

    public void DeferManualPass() => _inbox.Send(OnDeferManualPass);

    // Returns false when the loop is not running. While an operation is in
    // flight the delegate is queued and runs after EndWork, in arrival order.
    public bool SkipDelay() => _inbox.Send(() => OnSignal(_delayCoordinator.ForceAllow));

    public bool CheckNow() => _inbox.Send(() => OnSignal(_msiRetryCooldown.ForceRetry));

    // Dropped while an operation is in progress.
    public void LoadState(bool perUser) => _inbox.Send(() => OnLoadState(perUser));

    private void OnRun()
    {
        if (_loop == LoopState.Running)
        {
            return;
        }

        _logger.LogInformation("Started auto-update loop");
        _loop = LoopState.Running;
        _generation++;
        _passDue = true;
        _firstOfRun = true;
        // The source is replaced only once it has completed, so after a Stop with a pass still in
        // flight, a new Run keeps the old one and its awaiters wait for this run to end too.
        if (_finished.Task.IsCompleted)
        {
            _finished = NewFinished(completed: false);
        }

        Publish();
        StartPassIfAllowed();
    }

    private void OnStop()
    {
        _logger.LogTrace("Stop");
        ApplyStopRule();
        Publish();
        CompleteFinishedIfDone();
    }

    private void OnPause()
    {
        _parked = true;
        Publish();
    }

    private void OnResume()
    {
        _parked = false;
        Publish();
        StartPassIfAllowed();
    }

    private void OnPollCompleted(int generation)
    {
        // Example: Run makes generation 1, a pass ends and arms a poll tagged 1, then Stop and Run
        // make it 2; the old poll completes with 1 != 2 and is dropped, so only the new run's pass
        // starts.
        if (generation != _generation || _loop != LoopState.Running)
        {
            return;
        }

        _passDue = true;
        StartPassIfAllowed();
    }

    private void OnPassEnded(Exception? error)
    {
        _passInFlight = false;
        // An error stops the loop; with no pass due, the next one waits for a poll; if a pass is
        // already due, no poll is armed and StartPassIfAllowed below starts it straight away.
        if (error is not null)
        {
            StopOnError(error);
        }
        else if (!_passDue)
        {
            ArmPoll();
        }

        Publish();
        CompleteFinishedIfDone();
        StartPassIfAllowed();
    }

    private bool OnBeginWork(WorkKind kind)
    {
        if (_workHolder is not null)
        {
            return false;
        }

        _workHolder = kind;
        // This park outlasts EndWork; only Resume or a stop clears it.
        if (kind == WorkKind.Uninstall && _loop == LoopState.Running)
        {
            _logger.LogTrace("Pausing engine");
            _parked = true;
        }

        Publish();
        return true;
    }

    private void OnEndWork(WorkFollowUp followUp)
    {
        _workHolder = null;

        // followUp is a flag set, so StopLoop and PollNow can be combined in one call.
        if ((followUp & WorkFollowUp.StopLoop) != 0)
        {
            _logger.LogTrace("Stop");
            ApplyStopRule();
        }

        Publish();

        // Queued signals run in arrival order after the slot is freed and the snapshot published;
        // a failing signal is logged and the rest still run.
        while (_waitingSignals.Count > 0)
        {
            var signal = _waitingSignals.Dequeue();
            try
            {
                signal();
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "A signal that waited for the work slot failed");
            }
        }

        if ((followUp & WorkFollowUp.PollNow) != 0)
        {
            _pollingGenerator.SkipWait();
        }

        CompleteFinishedIfDone();
    }

    /// <summary>
    /// Marks the next pass manual and cuts the poll wait short; DeferManualPass only marks it, so
    /// it applies whenever the next pass starts.
    /// </summary>
    private void OnRequestManualPass()
    {
        _manualRequested = true;
        _pollingGenerator.SkipWait();
    }

    private void OnDeferManualPass()
    {
        _manualRequested = true;
    }

    /// <summary>
    /// SkipWait is called whether the signal ran or was queued, so the poll wait ends either way.
    /// </summary>
    private bool OnSignal(Action signal)
    {
        if (_loop != LoopState.Running)
        {
            return false;
        }

        if (_workHolder is null)
        {
            signal();
        }
        else
        {
            _waitingSignals.Enqueue(signal);
        }

        _pollingGenerator.SkipWait();
        return true;
    }

    private void OnLoadState(bool perUser)
    {
        if (_workHolder is not null)
        {
            _logger.LogInformation("State not reloaded: an operation is in progress");
            return;
        }

        _loadState(perUser);
    }

    /// <summary>
    /// Stops a running loop and drops any owed pass; parked is cleared in every case, so a stop
    /// also undoes a Pause or an uninstall park.
    /// </summary>
    private void ApplyStopRule()
    {
        if (_loop == LoopState.Running)
        {
            _loop = LoopState.Stopped;
            _passDue = false;
        }
        else if (_loop == LoopState.Stopped)
        {
            _logger.LogWarning("Already stopped");
        }

        _parked = false;
    }

    private void StopOnError(Exception error)
    {
        _logger.LogError(error, "Unexpected exception");
        _logger.LogTrace("Stop");
        ApplyStopRule();
    }

    private void StartPassIfAllowed()
    {
        // Otherwise _passDue keeps the owed pass for a later Resume, poll or PassEnded.
        if (_loop != LoopState.Running || _parked || !_passDue || _passInFlight)
        {
            return;
        }

        // Flags are consumed before calling out, so a manual request or first-of-run mark goes to
        // exactly this pass.
        _passDue = false;
        _passInFlight = true;
        var pass = new LoopPass(IsManual: _manualRequested, FirstOfRun: _firstOfRun);
        _manualRequested = false;
        _firstOfRun = false;

        try
        {
            _startPass(pass);
        }
        catch (Exception exception)
        {
            // If startPass throws, no pass is running, so the loop stops and Finished may complete
            // here.
            _passInFlight = false;
            StopOnError(exception);
            Publish();
            CompleteFinishedIfDone();
        }
    }

    private void ArmPoll()
    {
        try
        {
            // The task returned here decides when the next pass is due; a null task is thrown as a
            // failure and stops the loop through the catch.
            var task = _pollingGenerator.GetNext();
            if (task is null)
            {
                throw new InvalidOperationException("The polling generator returned no task.");
            }

            var generation = _generation;
            // ExecuteSynchronously runs the continuation on the completing thread, or inline here
            // if the task is already done; then Post sees the inbox lock held and queues
            // OnPollCompleted until this handler finishes.
            _ = task.ContinueWith(
                _ => _inbox.Post(() => OnPollCompleted(generation)),
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }
        catch (Exception exception)
        {
            StopOnError(exception);
        }
    }

    private void CompleteFinishedIfDone()
    {
        // A Stop during a pass leaves this incomplete until PassEnded clears _passInFlight.
        if (_loop != LoopState.Running && !_passInFlight)
        {
            _ = _finished.TrySetResult(true);
        }
    }

    // The only place that writes the loop and parked fields of the snapshot.
    private void Publish()
    {
        // Skips the write when loop, parked and work slot already match, so calling Publish after
        // each handler costs little.
        var current = _engineState.Snapshot;
        if (current.Loop == _loop && current.Parked == _parked && current.WorkHolder == _workHolder)
        {
            return;
        }

        // The with-expression changes only these three values and keeps Current and Target as they
        // are when Update runs.
        var loop = _loop;
        var parked = _parked;
        var workHolder = _workHolder;
        _engineState.Update(s => s with
        {
            Loop = loop,
            Parked = parked,
            WorkHolder = workHolder
        });
    }

    private static TaskCompletionSource<bool> NewFinished(bool completed)
    {
        // RunContinuationsAsynchronously: the thread that completes the source doesn't run the
        // awaiters' continuations inline.
        var source = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (completed)
        {
            source.SetResult(true);
        }

        return source;
    }
}
