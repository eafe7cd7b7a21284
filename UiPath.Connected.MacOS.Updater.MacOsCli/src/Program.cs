using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using UiPath.Connected.Updater.Client;
using UiPath.Connected.Updater.Client.Commands;
using UiPath.Connected.Updater.Client.Logging;
using UiPath.Connected.Updater.Client.Telemetry;
using UiPath.Connected.Updater.Shared;
using Microsoft.Extensions.DependencyInjection;

namespace UiPath.Connected.MacOS.Updater.MacOsCli
{
    /// <summary>
    /// macOS CLI entry point. Parses the command line, connects to the daemon and sends the
    /// command over the pipe.
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// Static so the unobserved-task handler can reach telemetry. It is cleared in finally only
        /// while it still holds this run's provider.
        /// </summary>
        private static ServiceProvider _serviceProvider { get; set; }

        static Task<int> Main(string[] args)
        {
            // Wired here, not in Run, so a test driving Run in-process does not get this handler attached.
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
            return Run(args, CliConsole.Default);
        }

        /// <summary>
        /// Runs the CLI with the given arguments and returns the exit code. <paramref name="console"/> is
        /// where the user-facing output goes; tests pass captured writers, <see cref="Main"/> passes the
        /// real console. Diagnostics travel through <see cref="Trace"/>.
        /// <para>
        /// <paramref name="extraRegistrations"/> lets a test swap the transport for a live in-process pipe
        /// endpoint — see <see cref="ServiceConfiguration.RegisterServices"/>.
        /// </para>
        /// </summary>
        internal static async Task<int> Run(string[] args, CliConsole console, Action<IServiceCollection> extraRegistrations = null)
        {
            ServiceProvider provider = null;
            try
            {
                // Command line contains params with spaces, so put double-quotes around them and merge params
                var commandLine = string.Join(" ", args.Select(a => a.Contains(' ') ? $"\"{a}\"" : a));

                // The parser sees the re-joined text: the args install and "a b" become install "a
                // b".
                if (!CommandLineParser.TryParse(commandLine, out var cmdRequest))
                {
                    Trace.WriteLine("Invalid command");
                    console.WriteError(CliMessages.InvalidCommand(commandLine));
                    return (int)ExitCodes.Error;
                }

                // Help returns before any services, logging or pipe are set up.
                if (cmdRequest is HelpRequest helpRequest)
                {
                    helpRequest.PrintHelp();
                    return (int)ExitCodes.NoError;
                }

                // Prepare the logging: the CLI writes its own log file.
                provider = ServiceConfiguration.RegisterServices(cmdRequest.PerUser, extraRegistrations, console);
                _serviceProvider = provider;

                var fileLogging = provider.GetRequiredService<IFileLogging>();
                // Started before telemetry and dispatch, so their trace output reaches the CLI's
                // log file.
                fileLogging.Start();

                // Silent telemetry commands are tracked only when debug telemetry is enabled.
                bool trackTelemetry = !cmdRequest.IsSilentTelemetryCommand
                    || ClientEnvironment.IsDebugTelemetryEnabled();

                var telemetry = provider.GetRequiredService<ITelemetry>();
                if (trackTelemetry)
                {
                    telemetry.SyncTelemetryState();
                }

                // Passes the caller's trace and span ids so this run joins that trace. A null
                // activity means nothing is tracked.
                using var rootActivity = trackTelemetry
                    ? telemetry.StartActivity("UpdaterApp.Root", ActivityKind.Internal, cmdRequest.TraceId, cmdRequest.SpanId)
                    : null;

                try
                {
                    Trace.WriteLine($"Command line: {commandLine}");

                    var cmdDispatcher = provider.GetRequiredService<ICommandDispatcher>();

                    // Default the caller id to the calling user's session.
                    if (string.IsNullOrEmpty(cmdRequest.CallerId))
                    {
                        // Appended after the command line was logged, so the log line lacks the
                        // caller id. The parsed request keeps its empty CallerId.
                        commandLine += $" -callerId {GetCurrentSessionId()}";
                    }

                    // A non-zero result here is returned as the exit code without dispatching.
                    int result = await cmdDispatcher.ConnectToServer(false, cmdRequest.PerUser, trackTelemetry);
                    if (result != 0)
                    {
                        Trace.TraceError($"Error connecting to server (error code: {(ExitCodes)result})");
                        console.WriteError(cmdRequest.PerUser
                            ? "Could not connect to the per-user updater daemon. Is it running? " +
                              "Check: launchctl print gui/$(id -u)/com.uipath.connected.updater"
                            : "Could not connect to the per-machine updater daemon. " +
                              "If this is a per-user install, re-run with -perUser.");
                        return result;
                    }

                    result = await cmdDispatcher.Dispatch(commandLine, cmdRequest.Wait, cmdRequest.WaitTimeout);

                    // Checked before the failure test: INSTALL_TIMEOUT gets neither the failure line nor the
                    // background note, because the daemon still owns the install.
                    if (result == UpdaterLocalExitCodes.INSTALL_TIMEOUT)
                    {
                        Trace.TraceWarning($"Exit code after command dispatch: {(ExitCodes)result} (install wait expired; daemon still owns the install)");
                        console.WriteError("Install wait expired; the updater daemon is still installing in the background.");

                        rootActivity?.SetTag("InstallOutcome", "handedOff");
                    }
                    else
                    {
                        if (((ExitCodes)result).IsError())
                        {
                            Trace.TraceError($"Exit code after command dispatch: {(ExitCodes)result}");
                        }
                        else
                        {
                            Trace.WriteLine($"Exit code after command dispatch: {(ExitCodes)result}");
                        }

                        // IsError only chooses the trace level. IsFailure also counts 80 and
                        // decides whether the user sees a failure line.
                        if (CliMessages.IsFailure(result))
                        {
                            console.WriteError(CliMessages.CommandFailed(result, cmdRequest.PerUser));
                        }
                        else if (!cmdRequest.Wait)
                        {
                            // State to the user that the command was dispatched to the daemon, which runs it in
                            // the background. A CLI-only hint: it goes to stderr, and stays quiet under redirection.
                            console.WriteNote(CliMessages.SentInBackground);
                        }
                    }

                    return result;
                }
                catch (Exception ex)
                {
                    Trace.TraceError(ex.ToString());
                    console.WriteError(CliMessages.CommandThrew(ex));
                    // Marks the root activity as failed before the using disposes it.
                    rootActivity?.SetStatus(ActivityStatusCode.Error, ex.Message);
                    return (int)ExitCodes.Error;
                }
            }
            catch (Exception ex)
            {
                // Startup itself failed. Say so rather than letting the CLI exit silently as if the
                // command had run: under redirection that silence would read as success.
                Trace.TraceError(ex.ToString());
                // Catches failures outside the inner try: parsing, building services, starting
                // logging and syncing telemetry.
                console.WriteError($"updater-cli: startup failed: {ex}");
                return (int)ExitCodes.Error;
            }
            finally
            {
                // The check keeps a different provider stored in the static from being dropped by
                // this run's cleanup.
                provider?.Dispose();
                if (ReferenceEquals(_serviceProvider, provider))
                {
                    _serviceProvider = null;
                }
            }
        }

        private static void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            // Opens an activity so the logged error carries trace context. It is null when no
            // provider has been built yet.
            using var activity = _serviceProvider?.GetService<ITelemetry>()
                ?.StartActivity("Updater.AppRoot", ActivityKind.Internal);

            Trace.TraceError(e.Exception.ToString());
            // Logged first, then marked observed, so the exception is recorded and does not
            // escalate.
            e.SetObserved();
        }

        // The caller's session id, recorded as the command's caller id.
        private static int GetCurrentSessionId() => Process.GetCurrentProcess().SessionId;
    }
}
