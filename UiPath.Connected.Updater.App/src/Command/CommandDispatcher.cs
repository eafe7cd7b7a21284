/*
 * Connects this process to an updater server over a named pipe and sends command lines to it as
 * messages. ConnectToServer must succeed before Dispatch is used. It checks for the server's named
 * mutex, starts a local server process in per-user mode, and returns 2 in service mode when the
 * mutex is absent. After a successful connect, `_connected` turns later connect calls into no-ops.
 * Dispatch tags the command with the current trace context and numbers each message from a counter
 * shared by every instance. When asked to wait, it turns the server's reply into an exit code.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using UiPath.Connected.Updater.Communication;
using UiPath.Connected.Updater.Core.ApplicationConstants;
using UiPath.Connected.Updater.Core.Command;
using UiPath.Connected.Updater.Client.Commands;
using UiPath.Connected.Updater.Client.Telemetry;
using UiPath.Connected.Updater.Core.Telemetry;

namespace UiPath.Connected.Updater.App.Command
{
    public interface ICommandDispatcher
    {
        Task<int> Dispatch(string command, bool wait, int waitTimeout);

        Task<int> ConnectToServer(bool dispatchOnly, bool perUser, bool emitTelemetry = true);
    }

    class CommandDispatcher : ICommandDispatcher
    {
        /// <summary>
        /// Static, so message ids keep rising across all dispatcher instances in the process; the
        /// pre-increment makes the first id 1.
        /// </summary>
        private static int _messageId;
        private readonly IPipeNameManager _pipeNameManager;
        private readonly IPipeClient _pipeClient;
        private readonly IApplicationConstants _applicationConstants;
        private readonly ITelemetry _telemetry;
        /// <summary>
        /// Set only once `_pipeClient.Start` has completed, so a connect that throws leaves this
        /// false and a later call tries again.
        /// </summary>
        private bool _connected;

        public CommandDispatcher(IPipeNameManager pipeNameManager,
            IPipeClient pipeClient,
            IApplicationConstants applicationConstants,
            ITelemetry telemetry)
        {
            _pipeNameManager = pipeNameManager;
            _pipeClient = pipeClient;
            _applicationConstants = applicationConstants;
            _telemetry = telemetry;
        }

        public async Task<int> ConnectToServer(bool dispatchOnly, bool perUser, bool emitTelemetry = true)
        {
            // When telemetry is off, `activity` is null, and a `using` on null simply does
            // nothing.
            using var activity = emitTelemetry ? _telemetry.StartActivity("UpdaterApp.ConnectToServer") : null;

            if (_connected)
            {
                // Returns before any mutex check, so calling a second time never launches another
                // server process.
                return 0;
            }

            var pipeName = string.Empty;

            if (perUser)
            {
                // Process.Start returns without waiting for the new process, so nothing here
                // confirms the server is up before the pipe connect below.
                if (!ServerMutexExists(CommandMutexNames.LOCAL_SERVER_SINGLE_INSTANCE))
                {
                    Process.Start(new ProcessStartInfo { UseShellExecute = true, FileName = _applicationConstants.LocalProcessPath });
                }

                pipeName = _pipeNameManager.ZeusZeusUserMode;
            }
            else
            {
                if (!ServerMutexExists(CommandMutexNames.GetServerMutexName()))
                {
                    Trace.TraceError("The Updater service is not running.");
                    // Program logs this value as an ExitCodes and uses it as the process exit
                    // code.
                    return 2;
                }

                pipeName = _pipeNameManager.ZeusZeusServiceMode;
            }

            // The timeout is passed in milliseconds: TimeSpan.FromSeconds(30) gives 30000.
            await _pipeClient.Start(pipeName,
                dispatchOnly,
                (int)TimeSpan.FromSeconds(30).TotalMilliseconds);
            _connected = true;

            return 0;
        }

        /// <summary>
        /// On Windows only Synchronize is asked for, so a mutex the service made is visible to every user; named
        /// mutexes elsewhere carry no access rights.
        /// </summary>
        private static bool ServerMutexExists(string name) => OperatingSystem.IsWindows()
            ? MutexAcl.TryOpenExisting(name, System.Security.AccessControl.MutexRights.Synchronize, out _)
            : Mutex.TryOpenExisting(name, out _);

        public async Task<int> Dispatch(string command, bool wait, int waitTimeout)
        {
            var currentActivity = Activity.Current;
            if (currentActivity != null)
            {
                // A caller that already supplied `-traceId` keeps its own ids. Otherwise "install"
                // becomes "install -traceId <32 hex chars> -spanId <16 hex chars>".
                if (!command.Contains("-traceId"))
                {
                    command = $"{command} -traceId {currentActivity.TraceId} -spanId {currentActivity.SpanId}";
                }
            }

            if (wait)
            {
                var response = await _pipeClient.SendAndWait(Message.FromCommand(command, string.Empty, ++_messageId), CancellationToken.None, waitTimeout);
                // A null response passes null into FromString.
                var commandResponse = CommandResult.FromString(response?.Command);

                if (commandResponse != null)
                {
                    Console.WriteLine(commandResponse.Message ?? string.Empty);
                    return commandResponse.Code;
                }

                // When the reply can't be read as a CommandResult, the raw response is printed and
                // the call still reports 0.
                Console.WriteLine(response);
                return 0;
            }

            // Without waiting, no reply is read, so the result is 0 once the send completes.
            await _pipeClient.Send(Message.FromCommand(command, string.Empty, ++_messageId));
            return 0;
        }
    }
}
