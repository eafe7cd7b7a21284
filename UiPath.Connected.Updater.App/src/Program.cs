/*
 * Entry point that turns its arguments into one command line and parses it. It then either prints
 * help or forwards the command to the updater server and returns the server's code as the process
 * exit code. The service container is built only after parsing, because per-user or service mode
 * picks its services. Logging is started and telemetry is synced first. Proxy settings are applied
 * for service mode, and only then does the dispatcher connect and send. Every return path passes
 * through the outer finally, which disposes the container.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using UiPath.Connected.Updater.App.Command;
using UiPath.Connected.Updater.Client.Commands;
using UiPath.Connected.Updater.Client.Logging;
using UiPath.Connected.Updater.Client.Telemetry;
using UiPath.Connected.Updater.Core;
using UiPath.Connected.Updater.Core.Command;
using UiPath.Connected.Updater.Core.Telemetry;
using UiPath.Connected.Updater.Observability;
using UiPath.Connected.Updater.Shared;
using UiPath.Updater.Core.Microsoft;
using ServiceProvider = Microsoft.Extensions.DependencyInjection.ServiceProvider;

namespace UiPath.Connected.Updater.App
{
    internal class Program
    {
        /// <summary>
        /// Static so the unobserved-task handler can reach telemetry; it is set to null after
        /// disposal, and the handler checks for that.
        /// </summary>
        private static ServiceProvider _serviceProvider { get; set; }

        private static async Task<int> Main(string[] args)
        {
            try
            {
                TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

                // Arguments containing a space are re-quoted so the parser sees them as one token:
                // ["install", "C:\My Dir"] becomes `install "C:\My Dir"`. Only spaces trigger
                // quoting.
                string commandLine = string.Join(" ", args.Select(a => a.Contains(' ') ? $"\"{a}\"" : a));

                if (!CommandLineParser.TryParse(commandLine, out var command))
                {
                    Trace.WriteLine("Invalid command");
                    // Parsing fails before file logging is started, so this message goes only to
                    // the trace listeners already configured.
                    return 1;
                }

                if (command is HelpRequest helpRequest)
                {
                    helpRequest.PrintHelp();
                    return 0;
                }

                // A successful TryParse is taken to yield a non-null command, hence the `!`.
                _serviceProvider = ServiceConfiguration.RegisterServices(command!.PerUser);
                _serviceProvider.GetService<IFileLogging>().Start();

                Trace.TraceInformation(AssemblyVersionInfo.FormatAssemblyVersions());

                var environmentVariableService = _serviceProvider.GetService<UiPath.Connected.Updater.Shared.EnvironmentVariables.IEnvironmentVariableService>();
                // True when the command is not a silent telemetry command, or when debug telemetry
                // is enabled in the environment. It gates both the telemetry sync and the root
                // activity.
                var isSilentCommandWithDebugTelemetryEnabled = !command.IsSilentTelemetryCommand || environmentVariableService.IsDebugTelemetryEnabled();
                var telemetry = _serviceProvider.GetService<ITelemetry>();
                if (isSilentCommandWithDebugTelemetryEnabled)
                {
                    telemetry.SyncTelemetryState();
                }

                // Only service mode loads persisted proxy settings. A failure there is logged as a
                // warning and doesn't stop the command.
                if (!command.PerUser)
                {
                    try
                    {
                        Proxy.ServiceProxySettings.Load().Apply();
                    }
                    catch (Exception exception)
                    {
                        Trace.TraceWarning($"Failed to apply persisted service proxy settings: {exception}");
                    }
                }

                var exitCode = 0;

                using Activity activityRoot = isSilentCommandWithDebugTelemetryEnabled
                    ? telemetry.StartActivity("UpdaterApp.Root", ActivityKind.Internal, command.TraceId, command.SpanId)
                    : null;

                // Dispatch reads Activity.Current to tag the command line, so whichever activity
                // is current here decides the trace ids that reach the server.
                try
                {
                    Trace.WriteLine("Command line: " + commandLine);

                    var commandDispatcher = _serviceProvider.GetService<ICommandDispatcher>();
                    // The caller id is appended to the raw string that gets sent, not to the
                    // parsed command. Its value is this process's session id.
                    if (String.IsNullOrEmpty(command.CallerId))
                    {
                        commandLine += $" -callerId {GetCurrentSessionId()}";
                    }

                    int result = await commandDispatcher.ConnectToServer(dispatchOnly: false, perUser: command.PerUser, emitTelemetry: isSilentCommandWithDebugTelemetryEnabled);
                    if (result != 0)
                    {
                        Trace.TraceError($"Error connecting to server (error code: {(ExitCodes)result})");
                        exitCode = result;
                        // Returning here still runs the outer finally, so the container is
                        // disposed. A service that isn't running, for example, exits with 2.
                        return exitCode;
                    }

                    var communicationResult = await commandDispatcher.Dispatch(commandLine, command.Wait, command.WaitTimeout);

                    // After a successful uninstall, a stop request is sent without waiting; its
                    // result is ignored and doesn't change the exit code.
                    if (communicationResult == 0 && command is UninstallRequest)
                    {
                        await commandDispatcher.Dispatch(new StopRequest().ToString(), false, -1);
                    }

                    // This choice only picks the log level; exitCode is set from
                    // communicationResult either way.
                    if(((ExitCodes)communicationResult).IsError() ||
                      communicationResult == UpdaterLocalExitCodes.INSTALLER_ERROR)
                    {
                        Trace.TraceError($"Exit code after command dispatch: {(ExitCodes)communicationResult}");
                    }
                    else
                    {
                        Trace.WriteLine($"Exit code after command dispatch: {(ExitCodes)communicationResult}");
                    }

                    exitCode = communicationResult;
                    commandDispatcher = null;
                }
                catch (Exception e)
                {
                    Trace.TraceError(e.ToString());
                    activityRoot?.SetStatus(ActivityStatusCode.Error, e.Message);
                    // Any exception during connect or dispatch becomes exit code 1 and marks the
                    // root activity as failed, if one exists.
                    exitCode = 1;
                }

                return exitCode;
            }
            catch (Exception e)
            {
                // Covers failures before dispatch, such as container setup, logging start or the
                // telemetry sync.
                Trace.TraceError(e.ToString());
                return 1;
            }
            finally
            {
                // Runs on every path, including the early parse and help returns where no
                // container exists yet; the null check covers those.
                _serviceProvider?.Dispose();
                _serviceProvider = null;
            }
        }

        /// <summary>
        /// Logs tasks whose exceptions were never awaited and marks them observed, so the runtime
        /// treats them as handled. An activity is started only while the container is alive.
        /// </summary>
        private static void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            using Activity activityRoot = _serviceProvider?.GetService<ITelemetry>()
                ?.StartActivity("Updater.AppRoot", ActivityKind.Internal);

            Trace.TraceError(e.Exception.ToString());
            e.SetObserved();
        }

        /// <summary>
        /// Session id of this process, sent as the caller id when the command line doesn't name
        /// one.
        /// </summary>
        private static int GetCurrentSessionId()
        {
            return Process.GetCurrentProcess().SessionId;
        }
    }
}
