/*
 * Windows service wrapper that forwards each ServiceBase lifecycle callback to the IServiceHost
 * resolved from the container. Each callback opens a named telemetry activity when telemetry is
 * available and calls the matching host method. On failure it traces the exception and rethrows
 * it, so ServiceBase still sees the callback fail. Shutdown is handled as a stop.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using System.Diagnostics;
using System.ServiceProcess;
using UiPath.Connected.Updater.Client.Telemetry;
using UiPath.Connected.Updater.Core.Service;
using UiPath.Connected.Updater.Core.Telemetry;

namespace Updater.Service
{
    public class UpdaterService : ServiceBase
    {
        private readonly IServiceHost _host;
        private readonly ServiceProvider _serviceProvider;

        public UpdaterService(ServiceProvider serviceProvider)
        {
            // Construction fails with InvalidOperationException when no IServiceHost is
            // registered, so later callbacks can use _host without null checks.
            _host = serviceProvider.GetService<IServiceHost>() ?? throw new InvalidOperationException();
            _serviceProvider = serviceProvider;
        }

        protected override void OnStart(string[] args)
        {
            // The activity lives until the method returns, covering the host call and any error
            // trace; with no provider or no telemetry it is null and nothing is started.
            using var activity = _serviceProvider?.GetService<ITelemetry>()?.StartActivity("Updater.ServiceOnStart");
            try
            {
                // The second argument is derived from the start arguments passed in by
                // ServiceBase; the first is fixed to true.
                _host.Start(true, ServiceStartArguments.IsSyncUpgradePending(args));
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Exception thrown while starting Updater Service: {ex}");
                throw;
            }
        }

        protected override void OnStop()
        {
            using var activity = _serviceProvider?.GetService<ITelemetry>()?.StartActivity("Updater.ServiceOnStop");
            try
            {
                _host.Stop();
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Exception thrown while stopping Updater Service: {ex}");
                throw;
            }
        }

        protected override void OnPause()
        {
            using var activity = _serviceProvider?.GetService<ITelemetry>()?.StartActivity("Updater.ServiceOnPause");
            try
            {
                _host.Pause();
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Exception thrown while pausing Updater Service: {ex}");
                throw;
            }
        }

        protected override void OnContinue()
        {
            using var activity = _serviceProvider?.GetService<ITelemetry>()?.StartActivity("Updater.ServiceOnContinue");
            try
            {
                _host.Continue();
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Exception thrown while continuing Updater Service: {ex}");
                throw;
            }
        }

        protected override void OnShutdown()
        {
            // Reuses the stop path, so a system shutdown is recorded under the ServiceOnStop
            // activity, and its errors are traced and rethrown the same way.
            OnStop();
        }
    }
}
