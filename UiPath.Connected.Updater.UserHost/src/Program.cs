/*
 * Boots the per-user updater host and returns its exit code. Main turns on the redirection guard,
 * hooks unobserved task exceptions and builds the DI container. It then starts file logging,
 * writes assembly versions to the trace and syncs telemetry state. Next it loads per-user engine
 * state and awaits the command listener server. A failure in that run path is traced inside a
 * telemetry activity and yields the Error code. A failure during setup is caught by the outer
 * handler.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using UiPath.Connected.Updater.Client.Logging;
using UiPath.Connected.Updater.Client.Telemetry;
using UiPath.Connected.Updater.Core;
using UiPath.Connected.Updater.Core.Command;
using UiPath.Connected.Updater.Core.Engine;
using UiPath.Connected.Updater.Core.Telemetry;
using UiPath.Connected.Updater.Security;
using UiPath.Connected.Updater.Shared;
using UiPath.Connected.Updater.Observability;

namespace UiPath.Connected.Updater.UserHost
{
    using UiPath.Updater.Core.Microsoft;

    class Program
    {
        /// <summary>
        /// Static so the unobserved-exception handler can reach telemetry; it is nulled after
        /// disposal, which the handler tolerates through null-conditional access.
        /// </summary>
        private static ServiceProvider _serviceProvider { get; set; }

        static async Task<int> Main(string[] args)
        { try  { // Enable redirection guard.
            RedirectionGuard.TryEnableWithLogging();
            // Hooked before the container exists, which is why the handler checks the provider for
            // null.
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
            _serviceProvider = ServiceConfiguration.RegisterServices();

            // Hard wiring start of file logging mechanism just after DI is created, based on it's instantiated config parameters
            var updaterFileLogging = _serviceProvider.GetService<IFileLogging>();
            updaterFileLogging.Start(true);

            Trace.TraceInformation(AssemblyVersionInfo.FormatAssemblyVersions());

            var telemetry = _serviceProvider.GetService<ITelemetry>();
            telemetry.SyncTelemetryState();

            var returnValue = ExitCodes.Success;
            try
            {
                    // Runs before the server starts; if it throws, the server never starts and the
                    // exit code becomes Error.
                    _serviceProvider.GetService<IEngine>().LoadState(perUser: true);
                // Main stays here until the server task completes or faults.
                await _serviceProvider.GetService<ICommandListener>().StartServer(perUser: true);
                returnValue = ExitCodes.Success;
            }
            catch (Exception ex)
            {
                // The error is traced inside a telemetry activity.
                using (telemetry.StartActivity("Updater.UserHostRoot"))
                {
                    Trace.TraceError(ex.ToString());
                    returnValue = ExitCodes.Error;
                }
            }

            // Reached after success or a handled run failure.
            _serviceProvider.Dispose();
            _serviceProvider = null;
            return (int)returnValue;
        }
        catch (Exception ex)
        {
            Trace.TraceError(ex.ToString());
            return (int)ExitCodes.Error;
        }
        }

        static private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            using (_serviceProvider?.GetService<ITelemetry>()?.StartActivity("Updater.UserHostRoot"))
            {
                Trace.TraceError(e.Exception.ToString());
                // Marks the exception as handled so the runtime's unobserved-exception policy does
                // not act on it.
                e.SetObserved();
            }
        }
    }
}
