/*
 * Builds the dependency-injection container for the updater's Windows service host and defines the
 * two host-specific types it registers. RegisterServices adds the service-level singletons,
 * appends every registration from the core and download configuration classes, adds the proxy
 * settings source last, then builds the provider. ServiceRuntimeProxySettingsSource reads the
 * persisted proxy settings once per instance and falls back to an all-empty source when loading
 * throws.
 */
using System;
using UiPath.Connected.Updater.Api;
using UiPath.Connected.Updater.Client;
using UiPath.Connected.Updater.Core.ApplicationConstants;
using UiPath.Connected.Updater.Download.WebDownload;
using Microsoft.Extensions.DependencyInjection;
using UiPath.Connected.Updater.Shared;
using UiPath.Connected.Updater.Shared.Online;
using UiPath.Proxy;
using UiPath.Updater.Core.ServicesConfiguration;
using UiPath.Connected.Updater.Core.Versioning;

namespace UiPath.Connected.Updater.Service
{
    static class ServiceConfiguration
    {
        public static ServiceProvider RegisterServices()
        {
            var services = new ServiceCollection();

            // The instance is created here, at registration time, and that same object is returned
            // for every resolution.
            services.AddSingleton<IUpdaterService>(UpdaterService.Create(false));
            services.AddSingleton<ICoreHostConstants, CoreHostConstants>();
            services.AddSingleton<IMessageHandlerProvider, DummyMessageHandlerProvider>();

            // Descriptors are appended, not replaced; if a merged collection registers a type that
            // was already added above, the later entry is the one a single GetService call
            // resolves.
            services.MergeCollection(new UpdaterCoreConfiguration().GetRegisteredServices());
            services.MergeCollection(new Download.DependencyInjection.UpdaterDownloadConfiguration().GetRegisteredServices());

            // Transient, so each resolution constructs a new source and reloads the persisted
            // settings.
            services.AddTransient<IProxySettingsSource, ServiceRuntimeProxySettingsSource>();

            return services.BuildServiceProvider();
        }

        /// <summary>
        /// Copies every descriptor of other in order, including duplicates, without removing
        /// anything already in services.
        /// </summary>
        private static void MergeCollection(this IServiceCollection services, IServiceCollection other)
        {
            foreach (var service in other)
            {
                services.Add(service);
            }
        }
    }

    internal class CoreHostConstants : ICoreHostConstants
    {
        public string LogFileName => "UiPath.Connected.Updater.Service.log";

        public CoreHostType HostType => CoreHostType.UpdaterService;

        public string ApplicationDataFolder => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        public string GetUpdaterVersion() => VersionUtils.GetMsiVersion(false);

        public TimeSpan DefaultDelay => TimeSpan.FromDays(1);
    }

    /// <summary>
    /// Snapshot of the persisted proxy settings taken at construction; every string property is
    /// empty rather than null.
    /// </summary>
    internal sealed class ServiceRuntimeProxySettingsSource : IProxySettingsSource
    {
        public string ProxyAddress { get; } = string.Empty;
        public bool IsNullOrEmpty { get; }
        public string ScriptAddress { get; } = string.Empty;
        public string BypassList { get; } = string.Empty;
        public bool BypassLocalAddresses { get; }
        public string UserName { get; } = string.Empty;
        public string Password { get; } = string.Empty;
        public string Domain { get; } = string.Empty;

        public ServiceRuntimeProxySettingsSource()
        {
            try
            {
                var settings = ServiceProxySettings.Load();
                ProxyAddress = settings.ProxyAddress ?? string.Empty;
                ScriptAddress = settings.ScriptAddress ?? string.Empty;
                BypassList = settings.BypassList ?? string.Empty;
                BypassLocalAddresses = settings.BypassLocalAddresses;
                UserName = settings.UserName ?? string.Empty;
                Password = settings.Password ?? string.Empty;
                Domain = settings.Domain ?? string.Empty;

                // BypassLocalAddresses is not part of this test, so settings whose strings are all
                // empty but whose flag is true still report IsNullOrEmpty as true.
                IsNullOrEmpty = string.IsNullOrEmpty(ScriptAddress)
                    && string.IsNullOrEmpty(ProxyAddress)
                    && string.IsNullOrEmpty(BypassList)
                    && string.IsNullOrEmpty(UserName)
                    && string.IsNullOrEmpty(Password)
                    && string.IsNullOrEmpty(Domain);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceWarning($"Failed to load proxy settings: {ex}");
                // On any load failure every string keeps its empty initializer and
                // BypassLocalAddresses stays false, so the source reads as having no proxy
                // configured.
                IsNullOrEmpty = true;
            }
        }
    }
}
