/*
 * Builds the dependency container for the per-user host. The host registers a per-user updater
 * service, its own host constants and a dummy message handler provider. It then appends every
 * registration from the core and download configurations. CoreHostConstants gives the host its log
 * file name, host type, local application data folder, MSI-based version and a one-day default
 * delay.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using UiPath.Connected.Updater.Api;
using UiPath.Connected.Updater.Client;
using UiPath.Connected.Updater.Core.ApplicationConstants;
using UiPath.Connected.Updater.Core.Versioning;
using UiPath.Connected.Updater.Download.DependencyInjection;
using UiPath.Connected.Updater.Download.WebDownload;
using UiPath.Connected.Updater.Shared;
using UiPath.Updater.Core.ServicesConfiguration;

namespace UiPath.Connected.Updater.UserHost
{
    static class ServiceConfiguration
    {
        public static ServiceProvider RegisterServices()
        {
            var serviceCollection = new ServiceCollection();
            // when an addon changes the Uipath.Connected.Updater.Api we need to modify the  parameters here
            serviceCollection.AddSingleton<IUpdaterService>(UpdaterService.Create(isPerUser: true));
            serviceCollection.AddSingleton<ICoreHostConstants, CoreHostConstants>();
            serviceCollection.AddSingleton<IMessageHandlerProvider, DummyMessageHandlerProvider>();
            // Merging appends rather than replaces, so a type registered more than once resolves
            // to its last registration when a single instance is requested.
            serviceCollection.MergeCollection(new UpdaterCoreConfiguration().GetRegisteredServices());
            serviceCollection.MergeCollection(new UpdaterDownloadConfiguration().GetRegisteredServices());
            return serviceCollection.BuildServiceProvider();
        }

        /// <summary>
        /// Adds each descriptor in enumeration order without removing duplicates.
        /// </summary>
        private static void MergeCollection(this IServiceCollection services, IServiceCollection other)
        {
            foreach (var service in other)
                services.Add(service);
        }
    }

    class CoreHostConstants : ICoreHostConstants
    {
        public string LogFileName => "UiPath.Connected.Updater.UserHost.log"; // when not using settings

        public CoreHostType HostType => CoreHostType.UserHost;

        /// <summary>
        /// Evaluated on every access and gives the current user's local application data path.
        /// </summary>
        public string ApplicationDataFolder => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        public string GetUpdaterVersion() => VersionUtils.GetMsiVersion(true);

        /// <summary>
        /// Fixed at one day.
        /// </summary>
        public TimeSpan DefaultDelay => TimeSpan.FromDays(1);
    }
}
