/*
 * Receives command lines from a named pipe and runs them, letting at most one exclusive command
 * hold a single-slot semaphore at a time. StartServer takes a lock file named after the pipe,
 * creates the single-instance mutex, subscribes to MessageReceived and starts the pipe. It then
 * stays pending until StopServer completes the shared completion source. Each message goes through
 * ExecuteCommand, which parses it via CommandFactory and runs non-exclusive commands straight
 * away. An exclusive command either takes the gate, is handed to an open change session or is
 * rejected. For commands that wait, the result is written into the message's Response before
 * ExecuteCommand returns.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.IO;
using UiPath.Connected.Updater.Client.Commands;
using UiPath.Connected.Updater.Client.Telemetry;
using UiPath.Connected.Updater.Communication;
using UiPath.Connected.Updater.Core.Engine;
using UiPath.Connected.Updater.Shared;

namespace UiPath.Connected.Updater.Core.Command;

internal class CommandListener : ICommandListener
{
    private readonly IPipeServer _pipeServer;
    private readonly IPipeNameManager _pipeNameManager;
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<CommandListener> _logger;
    private readonly IChangeSessionWindow _changeSessionWindow;
    /// <summary>
    /// Single slot: a count of 1 means free and 0 means an exclusive command holds it. It is
    /// released only by ReleaseGate and disposed by StopServer.
    /// </summary>
    private readonly SemaphoreSlim _singleCommandSemaphore;
    private Mutex _serverMutex;
    private FileStream _serverLock;

    /// <summary>
    /// How long StartServer waits for another server's lock file, 30 seconds by default.
    /// </summary>
    internal TimeSpan ServerLockWait { get; set; } = CommandServerLockFile.DefaultWait;
    private bool _serverStarted;
    /// <summary>
    /// Completed by the first StopServer call. StartServer awaits it, and TrySetResult doubles as
    /// the guard that makes a repeated stop a no-op.
    /// </summary>
    private readonly TaskCompletionSource<bool> _serverStoppedCompletionSource = new TaskCompletionSource<bool>();

    public CommandListener(
        IPipeServer pipeServer,
        IPipeNameManager pipeNameManager,
        IServiceProvider serviceProvider,
        ILogger<CommandListener> logger,
        IChangeSessionWindow changeSessionWindow = null)
    {
        _pipeServer = pipeServer;
        _pipeNameManager = pipeNameManager;
        _serviceProvider = serviceProvider;
        _logger = logger;
        _changeSessionWindow = changeSessionWindow;
        _singleCommandSemaphore = new SemaphoreSlim(1, 1);
    }

    public bool IsExclusiveCommandRunning => _singleCommandSemaphore.CurrentCount == 0;

    /// <summary>
    /// Every path returns an already completed task, so the pipe server never waits for a no-wait
    /// command. Parse failures and exceptions are only logged and leave no Response set.
    /// </summary>
    public Task ExecuteCommand(MessageEventArgs messageArgs)
    {
        var commandString = messageArgs.Message.Command;
        try
        {
            _logger.LogTrace("Executing command: {Command}", commandString);

            if (!CommandFactory.TryCreate(messageArgs.Message.Command, out var command)
                || command == null)
            {
                _logger.LogError("Error parsing command line! Command: {Command}", commandString);
                return Task.CompletedTask;
            }

            if (!command.IsExclusive)
            {
                // Non-exclusive commands run without taking the gate.
                RunCommand(command, messageArgs, commandString);
                return Task.CompletedTask;
            }

            // Wait(0) does not block: it takes the slot if it is free and otherwise returns false
            // immediately.
            if (!_singleCommandSemaphore.Wait(0))
            {
                // An open change session may still accept the command while the gate is taken.
                if (TryRunInChangeSession(command, messageArgs, commandString))
                {
                    return Task.CompletedTask;
                }

                _logger.LogTrace("Rejecting exclusive command, another is in progress: {Command}", commandString);

                // Only a caller that waits for a reply gets the E_UPDATE_ONGOING result; a no-wait
                // exclusive command is dropped without a response.
                if (command.Wait)
                {
                    messageArgs.Response =
                        Message.FromCommand(
                            new CommandResult(string.Empty, (int)ExitCodes.E_UPDATE_ONGOING).ToString(),
                            string.Empty,
                            messageArgs.Message.Id);
                }
                return Task.CompletedTask;
            }

            // Held until the command actually finishes; a release failure must never surface.
            RunCommand(command, messageArgs, commandString)
                .ContinueWith(_ => ReleaseGate(), TaskContinuationOptions.ExecuteSynchronously);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error executing command! Command: {Command}", commandString);
        }
        return Task.CompletedTask;
    }

    // Returns the command's task so the gate can be released once the command has finished.
    private Task RunCommand(ICommand command, MessageEventArgs messageArgs, string commandString)
    {
        // For waiting commands, .Result blocks the pipe thread until Execute finishes, so the
        // returned task is already complete and the gate is released right afterwards. An
        // exception or a null result becomes the plain text ERROR instead of a formatted
        // CommandResult.
        if (command.Wait)
        {
            var response =
                Task.Run(async () =>
                {
                    CommandResult commandResult = null;
                    try
                    {
                        commandResult = await command.Execute(_serviceProvider);
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, "Error executing command! Command: {Command}", commandString);
                    }

                    return commandResult == null ? nameof(ExitCodes.ERROR) : commandResult.ToString();
                })
                .Result;

            _logger.LogTrace("Command execution finished. Result: {Response}", response);

            messageArgs.Response = Message.FromCommand(response, string.Empty, messageArgs.Message.Id);

            return Task.CompletedTask;
        }

        try
        {
            // The task is returned unawaited, so the caller's continuation releases the gate only
            // when the task finishes, whether it succeeds or faults. A synchronous throw from
            // Execute is caught below and returns a completed task, so the gate is released at
            // once.
            var task = command.Execute(_serviceProvider);

            _logger.LogTrace("No-wait command dispatched for execution");

            return task;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error executing command! Command: {Command}", commandString);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Declines without touching the window unless the command allows change sessions, expects a
    /// reply and a window was injected. Otherwise the window's TryRun decides whether RunCommand is
    /// invoked, and its answer is returned unchanged.
    /// </summary>
    private bool TryRunInChangeSession(ICommand command, MessageEventArgs messageArgs, string commandString)
    {
        if (!command.AllowedInChangeSession || !command.Wait || _changeSessionWindow == null)
        {
            return false;
        }

        var ran = _changeSessionWindow.TryRun(() => RunCommand(command, messageArgs, commandString));
        if (ran)
        {
            _logger.LogInformation("Ran {Command} inside the open change session", commandString);
        }
        return ran;
    }

    /// <summary>
    /// StopServer disposes the semaphore after the pipe stops, so a no-wait command that finishes
    /// later lands in the ObjectDisposedException branch. Neither exception escapes the
    /// continuation.
    /// </summary>
    private void ReleaseGate()
    {
        try { _singleCommandSemaphore.Release(); }
        catch (ObjectDisposedException) { /* process going down; nothing left to guard */ }
        catch (SemaphoreFullException) { /* only reachable by releasing more than acquired */ }
    }

    public async Task StartServer(bool perUser)
    {
        using (var activity = _serviceProvider.GetRequiredService<ITelemetry>().StartActivity("Updater.StartCommandListener"))
        {
            // A listener starts only once. The flag is never reset, so even a call made after
            // StopServer throws.
            if (_serverStarted)
            {
                throw new InvalidOperationException();
            }
            _serverStarted = true;

            // Per-user mode and service mode listen on different pipe names, and the lock file
            // path is derived from whichever one is chosen.
            var pipeName = perUser ? this._pipeNameManager.ZeusZeusUserMode : this._pipeNameManager.ZeusZeusServiceMode;

            // Take the lock file before opening the pipe.
            AcquireServerLockFile(pipeName);

            // The single-instance mutex tells the command-line app that this server is up.
            _serverMutex = CreateServerMutex(perUser);

            _pipeServer.MessageReceived += this._pipeServer_MessageReceived;

            await _pipeServer.Start(pipeName, perUser, true);
        }

        // The telemetry activity ends once the pipe has started, but the method itself returns
        // only after StopServer completes the source.
        await _serverStoppedCompletionSource.Task;
    }

    /// <summary>
    /// The machine server's mutex lets every user open it with Synchronize rights, which is all the app asks for.
    /// </summary>
    private static Mutex CreateServerMutex(bool perUser)
    {
        // Per-user servers and non-Windows hosts get a plain named mutex, requested as initially
        // owned. Only the Windows machine-wide server gets an access control list.
        if (perUser || !OperatingSystem.IsWindows())
        {
            return new Mutex(true, perUser ? CommandMutexNames.LOCAL_SERVER_SINGLE_INSTANCE : CommandMutexNames.GetServerMutexName());
        }

        var security = new MutexSecurity();
        // Everyone may only wait on the mutex, while LocalSystem keeps full control. The
        // createdNew flag is discarded, so finding an existing mutex of that name is not reported.
        security.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.Synchronize, AccessControlType.Allow));
        security.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), MutexRights.FullControl, AccessControlType.Allow));
        return MutexAcl.Create(true, CommandMutexNames.GetServerMutexName(), out _, security);
    }

    private void AcquireServerLockFile(string pipeName)
    {
        var path = CommandServerLockFile.GetPath(pipeName);
        try
        {
            // With the defaults, TryAcquire retries every 250 ms for 30 seconds, about 120
            // attempts, before giving up with null.
            _serverLock = CommandServerLockFile.TryAcquire(path, ServerLockWait, CommandServerLockFile.DefaultPoll);
            if (_serverLock == null)
            {
                _logger.LogWarning("Another command server still holds {LockFile} after {Wait}; starting without it", path, ServerLockWait);
            }
        }
        catch (Exception e)
        {
            // Errors that TryAcquire does not retry land here, such as a missing directory, an
            // overlong path or any non-IO exception. The server still starts and _serverLock stays
            // null.
            _logger.LogWarning(e, "Could not open the command server lock file {LockFile}; starting without it", path);
        }
    }

    public async Task StopServer()
    {
        // Only the first call gets past this check, and that call also wakes the pending
        // StartServer.
        if (_serverStoppedCompletionSource.TrySetResult(false) == false)
            return;

        // The mutex and lock file are released before the pipe stops, and the semaphore is
        // disposed only after Stop returns.
        _serverMutex?.Dispose();
        _serverMutex = null;
        _serverLock?.Dispose();
        _serverLock = null;

        await _pipeServer.Stop();

        _singleCommandSemaphore.Dispose();
    }

    /// <summary>
    /// Adapter matching the pipe server's event signature; the task it returns is always already
    /// complete.
    /// </summary>
    private Task _pipeServer_MessageReceived(object sender, MessageEventArgs e) => ExecuteCommand(e);
}
