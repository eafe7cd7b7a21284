/*
 * Builds the updater's dependency-injection container in a fixed order. The updater service, the
 * macOS host constants and the message handler provider go in first. The Core and download
 * registrations are appended next, followed by the macOS overrides, the install-tree probe and any
 * caller overrides, relying on later registrations winning when a single service is resolved.
 * After building, an optional configuration is pushed into the configuration provider, so callers
 * receive the provider already configured.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using UiPath.Connected.Updater.Api;
using UiPath.Connected.Updater.Client;
using UiPath.Connected.Updater.Communication;
using UiPath.Connected.Updater.Core.ApplicationConstants;
using UiPath.Connected.Updater.Core.Command;
using UiPath.Connected.MacOS.Updater.Shared;
using UiPath.Connected.Updater.Core.Engine;
using UiPath.Connected.Updater.Core.StateManagement;
using UiPath.Connected.Package.Api.JsonSigning.Validation;
using UiPath.Connected.Updater.Download.DependencyInjection;
using UiPath.Connected.Updater.Download.WebDownload;
using UiPath.Connected.Updater.Shared;
using UiPath.Updater.Core.ServicesConfiguration;

namespace UiPath.Connected.MacOS.Updater.MacOsHost;

/// <summary>
/// Composes the Core engine, the download services and the macOS overrides into one service provider.
/// </summary>
public static class MacOsUpdaterComposition
{
    /// <summary>
    /// Convenience overload that defaults to per-user mode.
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
        var services = new ServiceCollection();
        // Host wiring: updater service and host constants.
        services.AddSingleton<IUpdaterService>(UpdaterService.Create(perUser));
        services.AddSingleton<ICoreHostConstants>(new MacOsCoreHostConstants(perUser));
        services.AddSingleton<IMessageHandlerProvider, DummyMessageHandlerProvider>();
        MergeCollection(services, new UpdaterCoreConfiguration().GetRegisteredServices());
        MergeCollection(services, new UpdaterDownloadConfiguration().GetRegisteredServices());
        // macOS overrides after the merged registrations: later registrations win.
        services.AddMacOsServiceOverrides();
        services.AddSingleton<IInstallTreeProbe, MacOsInstallTreeProbe>();

        // Registered after the overrides, so a supplied validator replaces whatever the merged
        // collections provided for ICertificateValidator.
        if (certificateValidatorOverride != null)
            services.AddSingleton(certificateValidatorOverride);

        // Runs last before building, so caller registrations take precedence over everything
        // registered above.
        extraRegistrations?.Invoke(services);
        var provider = services.BuildServiceProvider();

        if (configuration != null)
            provider.GetRequiredService<IConfigurationProvider>().SetConfiguration(configuration);

        return provider;
    }

    /// <summary>
    /// Copies descriptors as they are, keeping their lifetimes. Duplicates are not removed, so
    /// resolving a single service yields the last one added.
    /// </summary>
    private static void MergeCollection(IServiceCollection services, IServiceCollection other)
    {
        foreach (var descriptor in other)
            services.Add(descriptor);
    }
}
