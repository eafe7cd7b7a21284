/*
 * Entry point of the updater Windows service. It enables redirection protection, hooks unobserved
 * task exceptions, builds the container, starts file logging and telemetry, and applies the
 * persisted proxy settings. It then runs UpdaterService until the service stops and disposes the
 * container.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using UiPath.Connected.Updater.Client.Logging;
using UiPath.Connected.Updater.Client.Telemetry;
using UiPath.Connected.Updater.Core;
using UiPath.Connected.Updater.Core.Telemetry;
using UiPath.Connected.Updater.Observability;
using UiPath.Connected.Updater.Security;
using UiPath.Connected.Updater.Service;
using UiPath.Connected.Updater.Shared;
using UiPath.Proxy;
using UiPath.Updater.Core.Microsoft;
using ServiceProvider = Microsoft.Extensions.DependencyInjection.ServiceProvider;

namespace Updater.Service
{
    internal static class Program
    {
        private static ServiceProvider _serviceProvider { get; set; }

        static void Main()
        {
            RedirectionGuard.TryEnableWithLogging(null, null);
            // Subscribed before the container is built, so tasks started during setup are already
            // covered.
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

            _serviceProvider = ServiceConfiguration.RegisterServices();

            _serviceProvider.GetService<IFileLogging>().Start(false);
            Trace.TraceInformation(AssemblyVersionInfo.FormatAssemblyVersions());
            _serviceProvider.GetService<ITelemetry>().SyncTelemetryState();

            try
            {
                // A failure to load or apply the proxy settings is only logged, and the service
                // still starts.
                ServiceProxySettings.Load().Apply();
            }
            catch (Exception ex)
            {
                Trace.TraceWarning($"Failed to apply persisted service proxy settings: {ex}");
            }

            UpdaterService service = new(_serviceProvider);
            // Blocks until the service has stopped; only then is the container disposed.
            System.ServiceProcess.ServiceBase.Run(service);

            _serviceProvider.Dispose();
            // Cleared so that the exception handler's null checks skip telemetry once the provider
            // has been disposed.
            _serviceProvider = null;
        }

        private static void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            using var activity = _serviceProvider?.GetService<ITelemetry>()?.StartActivity("Updater.ServiceHostRoot");
            {
                Trace.TraceError(e.Exception.ToString());
                // Marking the exception as observed makes the runtime treat it as handled.
                e.SetObserved();
            }
        }
    }
}
