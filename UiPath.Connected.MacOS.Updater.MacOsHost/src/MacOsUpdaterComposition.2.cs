/*
 * Builds the macOS updater's dependency-injection container. Host-specific singletons go in first,
 * then the core and download registrations are copied in, then the macOS overrides, an optional
 * certificate validator and any caller registrations. Because Microsoft's container resolves a
 * single service from its last registration, this order decides which implementation wins. A
 * configuration, when given, is applied to the built provider before it is returned.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using UiPath.Connected.MacOS.Updater.Shared;
using UiPath.Connected.Package.Api.JsonSigning.Validation;
using UiPath.Connected.Updater.Api;
using UiPath.Connected.Updater.Core.ApplicationConstants;
using UiPath.Connected.Updater.Core.StateManagement;
using UiPath.Connected.Updater.Download.DependencyInjection;
using UiPath.Connected.Updater.Download.WebDownload;
using UiPath.Connected.Updater.Shared;
using UiPath.Updater.Core.ServicesConfiguration;

namespace UiPath.Connected.MacOS.Updater.MacOsHost
{
    public static class MacOsUpdaterComposition
    {
        /// <summary>
        /// Keeps the per-user layout as the default for callers that don't choose one.
        /// </summary>
        public static ServiceProvider CreateServiceProvider(
            Configuration? configuration,
            ICertificateValidator? certificateValidatorOverride = null,
            Action<IServiceCollection>? extraRegistrations = null)
            => CreateServiceProvider(configuration, perUser: true, certificateValidatorOverride, extraRegistrations);

        public static ServiceProvider CreateServiceProvider(
            Configuration? configuration,
            bool perUser,
            ICertificateValidator? certificateValidatorOverride = null,
            Action<IServiceCollection>? extraRegistrations = null)
        {
            IServiceCollection services = new ServiceCollection();

            services.AddSingleton<IUpdaterService>(UpdaterService.Create(perUser));
            services.AddSingleton<ICoreHostConstants>(new MacOsCoreHostConstants(perUser));
            services.AddSingleton<IMessageHandlerProvider, DummyMessageHandlerProvider>();

            // Collect the core and download registrations and copy them in.
            MergeCollection(services, new UpdaterCoreConfiguration().GetRegisteredServices());
            MergeCollection(services, new UpdaterDownloadConfiguration().GetRegisteredServices());

            // Apply the macOS-specific service overrides.
            MacOsServiceOverrides.AddMacOsServiceOverrides(services);

            // Registered after the macOS overrides, so it replaces any earlier validator when
            // resolved singly.
            if (certificateValidatorOverride != null)
                services.AddSingleton(certificateValidatorOverride);

            extraRegistrations?.Invoke(services);

            var provider = services.BuildServiceProvider();

            // Runs after the build because it needs the resolved configuration provider; null
            // leaves its state untouched.
            if (configuration != null)
            {
                provider.GetRequiredService<IConfigurationProvider>().SetConfiguration(configuration);
            }

            return provider;
        }

        /// <summary>
        /// Appends descriptors without removing duplicates, so earlier registrations stay and the
        /// later ones take precedence.
        /// </summary>
        private static void MergeCollection(IServiceCollection services, IServiceCollection other)
        {
            foreach (ServiceDescriptor descriptor in other)
            {
                services.Add(descriptor);
            }
        }
    }
}
