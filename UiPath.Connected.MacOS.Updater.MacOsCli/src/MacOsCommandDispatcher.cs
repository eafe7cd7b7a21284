using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using UiPath.Connected.Updater.Client.Commands;
using UiPath.Connected.Updater.Client.Telemetry;
using UiPath.Connected.Updater.Communication;
using UiPath.Connected.Updater.Shared;

namespace UiPath.Connected.MacOS.Updater.MacOsCli
{
    /// <summary>
    /// Command dispatcher for the macOS CLI process.
    /// </summary>
    internal sealed class MacOsCommandDispatcher : ICommandDispatcher
    {
        private const int ConnectTimeoutMs = 10_000;
        /// <summary>
        /// Static and shared by every instance in the process. It is pre-incremented, so the first
        /// message id is 1.
        /// </summary>
        private static int _messageId;

        private readonly IPipeNameManager _pipeNameManager;
        private readonly IPipeClient _pipeClient;
        private readonly ITelemetry _telemetry;
        private readonly int _installWaitMs;
        private readonly CliConsole _console;
        private bool _connected;

        public MacOsCommandDispatcher(
            IPipeNameManager pipeNameManager,
            IPipeClient pipeClient,
            ITelemetry telemetry,
            int? installWaitMsOverride = null,
            CliConsole console = null)
        {
            _pipeNameManager = pipeNameManager;
            _pipeClient = pipeClient;
            _telemetry = telemetry;
            // Explicit override for the tests; production goes through the env var (below), and
            // an unset/invalid value falls back to the default.
            _installWaitMs = installWaitMsOverride ?? MacOsInstallWait.Resolve(
                Environment.GetEnvironmentVariable(MacOsInstallWait.EnvVarName));
            _console = console ?? CliConsole.Default;
        }

        public async Task<int> ConnectToServer(bool dispatchOnly, bool perUser, bool emitTelemetry = true)
        {
            using var _ = emitTelemetry
                ? _telemetry.StartActivity("UpdaterApp.ConnectToServer")
                : null;

            // Connects at most once per dispatcher. Later calls return 0 without touching the
            // pipe, though the activity is still started.
            if (_connected)
            {
                return 0;
            }

            // The perUser flag selects the user-mode pipe; otherwise the service pipe is used.
            string pipeName = perUser ? _pipeNameManager.ZeusZeusUserMode : _pipeNameManager.ZeusZeusServiceMode;

            try
            {
                await _pipeClient.Start(pipeName, dispatchOnly, ConnectTimeoutMs);
            }
            catch (Exception ex)
            {
                // Every connect failure, including the 10 s timeout, collapses to 1. The caller
                // returns that as the exit code.
                Trace.TraceError($"Updater daemon is not running (could not connect to '{pipeName}'): {ex.Message}");
                return 1;
            }

            _connected = true;
            return 0;
        }

        public async Task<int> Dispatch(string command, bool wait, int waitTimeout)
        {
            // Appends the current trace context so the daemon's work joins this trace. This is
            // skipped when the command already has -traceId, so the flag is never doubled.
            if (Activity.Current is { } activity && !command.Contains("-traceId"))
            {
                command = $"{command} -traceId {activity.TraceId} -spanId {activity.SpanId}";
            }

            if (!wait)
            {
                // Success here means only that the message was sent, not that the daemon ran the
                // command.
                await _pipeClient.Send(Message.FromCommand(command, string.Empty, ++_messageId));
                return (int)ExitCodes.NoError;
            }

            // Install verbs get a bounded wait of their own; every other command waits for its reply
            // as long as the caller asked.
            if (!MacOsInstallWait.IsBoundedVerb(command))
            {
                // A null result means the wait ran out with no reply. It maps to Error, not to the
                // install code 81.
                Message result = await _pipeClient.SendAndWait(Message.FromCommand(command, string.Empty, ++_messageId), CancellationToken.None, waitTimeout);

                if (result == null)
                {
                    Trace.TraceWarning($"{command.Split(' ')[0]} got no reply from the updater daemon within the wait.");
                    // A CLI-only hint: say it on stderr and keep stdout to the reply.
                    _console.WriteError(CliMessages.NoReply);
                    return (int)ExitCodes.Error;
                }

                return InterpretReply(result);
            }

            // Start the send first, then race its reply against the install wait. The default
            // back-stop is generous; the environment variable overrides it.
            using var delayCts = new CancellationTokenSource();
            // A timeout of -1 leaves the reply wait itself unbounded; the delay below is the only
            // limit. The reply is not cancelled if the delay wins.
            Task<Message> installReplyTask = _pipeClient.SendAndWait(Message.FromCommand(command, string.Empty, ++_messageId), CancellationToken.None, -1);
            // With the default of 420 000 ms this race ends after 7 minutes.
            Task delayTask = Task.Delay(_installWaitMs, delayCts.Token);

            Task winner = await Task.WhenAny(installReplyTask, delayTask);
            if (winner != installReplyTask)
            {
                // The wait expired; the daemon may still be running the install.
                Trace.TraceWarning($"{command.Split(' ')[0]} did not complete within {_installWaitMs} ms; the updater daemon may still be installing.");
                // Program reports it as a hand-off, not as a failure.
                return UpdaterLocalExitCodes.INSTALL_TIMEOUT;
            }

            // Stops the timer once the reply has won, so the pending delay ends.
            delayCts.Cancel();
            Message reply = await installReplyTask;
            if (reply == null)
            {
                Trace.TraceError("The updater daemon closed the connection before replying to the install command.");
                return (int)ExitCodes.Error;
            }

            return InterpretReply(reply);
        }

        /// <summary>
        /// Interprets the daemon's reply: a reply that parses as a <see cref="CommandResult"/> prints its
        /// message and returns its code; any other reply is printed as it came and reads as a failure only
        /// when it names the error code.
        /// </summary>
        private int InterpretReply(Message response)
        {
            CommandResult result = CommandResult.FromString(response.Command);
            if (result != null)
            {
                // The daemon's message is the reply line, verbatim.
                _console.Out.WriteLine(result.Message ?? string.Empty);

                // A result without a message gets its code as a note on stderr (hidden under redirection).
                if (string.IsNullOrEmpty(result.Message) && !CliMessages.IsFailure(result.Code))
                {
                    _console.WriteNote(CliMessages.Result(result.Code));
                }

                // This is the exit code. Failure codes get no note above, because Program prints a
                // failure line with the described code.
                return result.Code;
            }

            // Some other reply: print what came back, and report failure only when that is what it says.
            _console.Out.WriteLine(response.ToString());
            // Only an exact "Error", ignoring case, counts as failure. Any other unparsed text
            // returns NoError.
            return string.Equals(response.Command, nameof(ExitCodes.Error), StringComparison.OrdinalIgnoreCase)
                ? (int)ExitCodes.Error
                : (int)ExitCodes.NoError;
        }
    }

    /// <summary>
    /// The bounded install wait and the rule that picks the verbs it applies to. The default back-stop is
    /// generous; the env var lets it be changed without a special build.
    /// </summary>
    internal static class MacOsInstallWait
    {
        internal const string EnvVarName = "UIPATH_CP_INSTALL_WAIT_MS";

        /// <summary>
        /// 420 000 ms is 7 minutes.
        /// </summary>
        internal const int DefaultInstallWaitMs = 420_000;

        /// <summary>
        /// Only a plain positive decimal is accepted after trimming. NumberStyles.None rejects
        /// signs and separators, so "-5", "0", "7m", "1,000" and overflowing values all fall back
        /// to the default. " 600000 " gives 600000.
        /// </summary>
        internal static int Resolve(string envValue) =>
            !string.IsNullOrWhiteSpace(envValue)
            && int.TryParse(envValue.Trim(), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int ms) && ms > 0
                ? ms
                : DefaultInstallWaitMs;

        /// <summary>
        /// The verbs that get the bounded wait: the install and upgrade-sync verbs, in long and short form,
        /// judged by the command's first word.
        /// </summary>
        internal static bool IsBoundedVerb(string commandLine)
        {
            if (string.IsNullOrEmpty(commandLine))
            {
                return false;
            }

            // The verb is the text before the first space, compared without case, so "Install" is
            // bounded. A line starting with a space has an empty verb and gets no bound.
            string verb = commandLine.Split(' ')[0];
            return string.Equals(verb, "install", StringComparison.OrdinalIgnoreCase)
                || string.Equals(verb, "i", StringComparison.OrdinalIgnoreCase)
                || string.Equals(verb, "upgrade-sync", StringComparison.OrdinalIgnoreCase)
                || string.Equals(verb, "usy", StringComparison.OrdinalIgnoreCase);
        }
    }
}
