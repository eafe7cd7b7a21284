/*
 * Builds the dependency-injection container for a single run of the app. The perUser flag is
 * recorded in a static field, which CoreHostConstants reads later to look up the installed
 * version. RegisterServices must therefore run before GetUpdaterVersion is used. App-level
 * services are registered first, and the core library's registrations are appended after them.
 */
using System;
using UiPath.Connected.Updater.Api;
using UiPath.Connected.Updater.App.Command;
using UiPath.Connected.Updater.Client;
using UiPath.Connected.Updater.Core.ApplicationConstants;
using Microsoft.Extensions.DependencyInjection;
using System.IO;
using UiPath.Updater.Core.ServicesConfiguration;
using UiPath.Updater.Core.Microsoft;
using UiPath.Connected.Updater.Core.Versioning;

namespace UiPath.Connected.Updater.App
{
    internal static class ServiceConfiguration
    {
        /// <summary>
        /// Overwritten on every RegisterServices call; read by CoreHostConstants.GetUpdaterVersion.
        /// </summary>
        internal static bool PerUser = false;

        public static ServiceProvider RegisterServices(bool perUser)
        {
            PerUser = perUser;

            var services = new ServiceCollection();

            services.AddSingleton<IUpdaterService>(UpdaterService.Create(perUser));
            services.AddSingleton<ICoreHostConstants, CoreHostConstants>();
            services.AddSingleton<ICommandDispatcher, CommandDispatcher>();
            var updaterCoreServices = new UpdaterCoreConfiguration().GetRegisteredServices();
            // The core registrations are appended after the app's own. If both register the same
            // service type, a single GetService call resolves the last one added.
            services.MergeCollection(updaterCoreServices);

            return services.BuildServiceProvider();
        }

        private static void MergeCollection(this IServiceCollection services, IServiceCollection other)
        {
            foreach (var item in other)
            {
                // Copies each descriptor as is; duplicates are kept rather than replaced.
                services.Add(item);
            }
        }
    }

    internal class CoreHostConstants : ICoreHostConstants
    {
        public string LogFileName => "UiPath.Connected.Updater.App.log";

        public CoreHostType HostType => CoreHostType.App;

        public string ApplicationDataFolder => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        /// <summary>
        /// Depends on the PerUser value stored by the most recent RegisterServices call.
        /// </summary>
        public string GetUpdaterVersion() => VersionUtils.GetMsiVersion(ServiceConfiguration.PerUser);

        /// <summary>
        /// One day.
        /// </summary>
        public TimeSpan DefaultDelay => TimeSpan.FromDays(1);
    }
}
