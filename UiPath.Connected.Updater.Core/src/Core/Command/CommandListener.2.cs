/*
 * Runs the updater's command server. StartServer takes a named mutex, hooks the pipe server's
 * MessageReceived event, starts listening on a user-mode or service-mode pipe, and then awaits a
 * completion source that only StopServer completes. Each received message goes through
 * ExecuteCommand, which parses the command text and either runs it next to other commands or, if
 * the command is exclusive, first takes a one-slot semaphore so that only one exclusive command
 * runs at a time. Commands with Wait set run to completion before ExecuteCommand returns, and
 * their result is written into the message's Response. Other commands are dispatched and left
 * running.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using UiPath.Connected.Updater.Communication;
using UiPath.Connected.Updater.Core.Engine;
using UiPath.Connected.Updater.Core.Telemetry;
using UiPath.Connected.Updater.Shared;

namespace UiPath.Connected.Updater.Core.Command;

internal class CommandListener : ICommandListener
{
    private readonly IPipeServer _pipeServer;
    private readonly IPipeNameManager _pipeNameManager;
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<CommandListener> _logger;
    private readonly IChangeSessionWindow? _changeSessionWindow;

    /// <summary>
    /// This is a single slot. It is taken when an exclusive command is accepted and given back when
    /// that command's task finishes, so a CurrentCount of 0 means an exclusive command is in
    /// flight.
    /// </summary>
    private readonly SemaphoreSlim _singleCommandSemaphore;

    private Mutex? _serverMutex;

    /// <summary>
    /// StopServer completes this source, and StartServer awaits it, so StartServer's task lasts as
    /// long as the server. Its TrySetResult also makes sure StopServer's teardown runs only once.
    /// </summary>
    private readonly TaskCompletionSource<bool> _serverStoppedCompletionSource =
        new TaskCompletionSource<bool>();

    public CommandListener(
        IPipeServer pipeServer,
        IPipeNameManager pipeNameManager,
        IServiceProvider serviceProvider,
        ILogger<CommandListener> logger,
        IChangeSessionWindow? changeSessionWindow = null)
    {
        _pipeServer = pipeServer;
        _pipeNameManager = pipeNameManager;
        _serviceProvider = serviceProvider;
        _logger = logger;
        _changeSessionWindow = changeSessionWindow;
        _singleCommandSemaphore = new SemaphoreSlim(1, 1);
    }

    public bool IsExclusiveCommandRunning => _singleCommandSemaphore.CurrentCount == 0;

    public Task ExecuteCommand(MessageEventArgs messageArgs)
    {
        string commandString = messageArgs.Message.Command;
        try
        {
            _logger.LogTrace("Executing command: {Command}", commandString);

            // If parsing fails, the failure is only logged and no Response is set, even when the
            // caller is waiting for one.
            if (!CommandLineParser.TryParse(messageArgs.Message.Command, out ICommand? command))
            {
                _logger.LogError("Error parsing command line! Command: {Command}", commandString);
                return Task.CompletedTask;
            }

            // Non-exclusive commands skip the semaphore, and their returned task is not awaited
            // here.
            if (!command!.IsExclusive)
            {
                _ = RunCommand(command, messageArgs, commandString);
                return Task.CompletedTask;
            }

            // Wait(0) tries to take the slot without blocking. False means another exclusive
            // command already holds it.
            if (!_singleCommandSemaphore.Wait(0))
            {
                if (TryRunInChangeSession(command, messageArgs, commandString))
                {
                    return Task.CompletedTask;
                }

                _logger.LogTrace(
                    "Rejecting exclusive command, another is in progress: {Command}",
                    commandString);

                // Only a waiting caller is sent an AlreadyInProgress result. A caller that does
                // not wait gets nothing back.
                if (command.Wait)
                {
                    messageArgs.Response = Message.FromCommand(
                        new CommandResult(string.Empty, (int)ExitCodes.AlreadyInProgress).ToString(),
                        string.Empty,
                        messageArgs.Message.Id);
                }

                return Task.CompletedTask;
            }

            // The slot is released in a continuation on the command's task. For a no-wait command
            // it stays held until the dispatched work finishes, not until ExecuteCommand returns.
            // ExecuteSynchronously makes the release run on the thread that completes the task.
            RunCommand(command!, messageArgs, commandString).ContinueWith(
                _ =>
                {
                    ReleaseGate();
                },
                TaskContinuationOptions.ExecuteSynchronously);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error executing command! Command: {Command}", commandString);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// For Wait commands, Execute runs on the thread pool and this method blocks on its result, so
    /// Response is already set and the returned task is already complete when it returns. If
    /// Execute throws or returns null, the response text becomes the enum name of ExitCodes.Fail.
    /// For example, when Execute throws, the error is logged and Response carries "Fail". For
    /// no-wait commands the task from Execute is returned unchanged, and only a synchronous throw
    /// is caught here.
    /// </summary>
    private Task RunCommand(ICommand command, MessageEventArgs messageArgs, string commandString)
    {
        if (command.Wait)
        {
            var condition = Task.Run(async () =>
            {
                CommandResult? result = null;

                try
                {
                    result = await command.Execute(_serviceProvider);
                }
                catch (Exception ex)
                {
                    _logger.LogError(
                        ex,
                        "Error executing command! Command: {Command}",
                        commandString);
                }

                return result == null ? ExitCodes.Fail.ToString() : result.ToString();
            })
                .Result;

            _logger.LogTrace("Command execution finished. Result: {Response}", condition);

            messageArgs.Response = Message.FromCommand(condition, string.Empty, messageArgs.Message.Id);
            return Task.CompletedTask;
        }

        try
        {
            var task = command.Execute(_serviceProvider);
            _logger.LogTrace("No-wait command dispatched for execution");
            return task;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error executing command! Command: {Command}", commandString);
            return Task.CompletedTask;
        }
    }

    private bool TryRunInChangeSession(ICommand command, MessageEventArgs messageArgs, string commandString)
    {
        // Only a waiting command that sets AllowedInChangeSession, and only when a change-session
        // window was injected, can run while the exclusive slot is held. For these commands the
        // slot is never taken or released.
        if (!command.AllowedInChangeSession || !command.Wait || _changeSessionWindow == null)
        {
            return false;
        }

        var ran = _changeSessionWindow.TryRun(() => RunCommand(command, messageArgs, commandString));
        if (ran)
        {
            _logger.LogInformation(
                "Ran {Command} inside the open change session",
                commandString);
        }

        return ran;
    }

    /// <summary>
    /// Swallows ObjectDisposedException, which Release throws if StopServer disposed the semaphore
    /// while a command was still running. Also swallows SemaphoreFullException, which a release
    /// without a matching take would raise.
    /// </summary>
    private void ReleaseGate()
    {
        try
        {
            _singleCommandSemaphore.Release();
        }
        catch (ObjectDisposedException)
        {
        }
        catch (SemaphoreFullException)
        {
        }
    }

    public async Task StartServer(bool perUser)
    {
        var telemetry = _serviceProvider.GetRequiredService<ITelemetry>();

        using (telemetry.StartActivity("Updater.StartCommandListener"))
        {
            // StartServer refuses to run while a mutex from an earlier call is still held.
            if (_serverMutex != null)
            {
                throw new InvalidOperationException();
            }

            if (perUser)
            {
                // The mutex is requested as initially owned, and its name depends on per-user
                // versus machine mode.
                _serverMutex = new Mutex(true, @"LOCAL_SERVER_SINGLE_INSTANCE");
            }
            else
            {
                _serverMutex = new Mutex(true, @"MACHINE_SERVER_LOCAL_NAME");
            }

            string pipe = perUser
                ? _pipeNameManager.ZeusZeusUserMode
                : _pipeNameManager.ZeusZeusServiceMode;
            // This handler sends every message the pipe server receives to ExecuteCommand.
            _pipeServer.MessageReceived += _pipeServer_MessageReceived;
            await _pipeServer.Start(pipe, perUser, true);
        }

        // This line returns only after StopServer completes the source.
        await _serverStoppedCompletionSource.Task;
    }

    public async Task StopServer()
    {
        // TrySetResult succeeds only for the first caller, so repeated or concurrent StopServer
        // calls return at once and teardown runs a single time.
        if (!_serverStoppedCompletionSource.TrySetResult(false))
        {
            return;
        }

        _serverMutex?.Dispose();
        _serverMutex = null;

        await _pipeServer.Stop();
        // The semaphore is disposed last. A command that still holds the slot then takes
        // ReleaseGate's ObjectDisposedException path.
        _singleCommandSemaphore.Dispose();
    }

    private Task _pipeServer_MessageReceived(object sender, MessageEventArgs e)
    {
        return ExecuteCommand(e);
    }
}
