using System;
using UiPath.Connected.Updater.Client;
using UiPath.Connected.Updater.Client.Telemetry;
using UiPath.Connected.Updater.Communication;
using Microsoft.Extensions.DependencyInjection;

namespace UiPath.Connected.MacOS.Updater.MacOsCli
{
    internal static class ServiceConfiguration
    {
        /// <summary>
        /// Registers the updater client's services plus the macOS transport.
        /// <para>
        /// <paramref name="extraRegistrations"/> runs after the transport registrations and before the build,
        /// so it can replace any of them — a test uses this to substitute a live in-process endpoint.
        /// Production callers pass <c>null</c>.
        /// </para>
        /// <para>
        /// <paramref name="console"/> is where the command's user-facing output goes; pass the CLI's own
        /// <see cref="CliConsole"/> so a test sees what a user would.
        /// </para>
        /// </summary>
        public static ServiceProvider RegisterServices(bool perUser, Action<IServiceCollection> extraRegistrations = null, CliConsole console = null)
        {
            var services = new ServiceCollection();

            // The host identity uses its default marker folder, the CLI's base directory.
            services.AddUpdaterClient(perUser, new MacOsCliHostIdentity());

            // Registered after AddUpdaterClient, so single-service resolution returns this
            // dispatcher. As a singleton, its connected state lasts for the provider's lifetime.
            services.AddSingleton<ICommandDispatcher>(sp => new MacOsCommandDispatcher(
                sp.GetRequiredService<IPipeNameManager>(),
                sp.GetRequiredService<IPipeClient>(),
                sp.GetRequiredService<ITelemetry>(),
                console: console));

            // Runs last, so any registration it adds wins when a single service is resolved.
            extraRegistrations?.Invoke(services);

            return services.BuildServiceProvider();
        }
    }
}
