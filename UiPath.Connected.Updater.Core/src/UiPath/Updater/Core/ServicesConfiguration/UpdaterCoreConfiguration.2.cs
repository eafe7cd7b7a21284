/*
 * Builds and returns a fresh service collection holding the updater core's registrations: most
 * services as singletons, a few as transients, and some created by factory delegates that read
 * environment-variable and proxy settings at first resolution. The caller receives and owns the
 * collection; nothing here builds a provider. A static helper decides whether certificate
 * revocation checks run offline, and logging registrations are added last.
 */
using Microsoft.Extensions.DependencyInjection;
using NuGet.Versioning;
using System;
using System.IO.Abstractions;
using UiPath.Connected.Package.Api.JsonSigning;
using UiPath.Connected.Package.Api.JsonSigning.Validation;
using UiPath.Connected.Package.Api.Packaging;
using UiPath.Connected.Package.Api.Packaging.Validate;
using UiPath.Connected.Updater.Communication;
using UiPath.Connected.Updater.Core;
using UiPath.Connected.Updater.Core.ApplicationConstants;
using UiPath.Connected.Updater.Core.Authenticode;
using UiPath.Connected.Updater.Core.Command;
using UiPath.Connected.Updater.Core.Communication;
using UiPath.Connected.Updater.Core.DepedencyInjection;
using UiPath.Connected.Updater.Core.Delay;
using UiPath.Connected.Updater.Core.Engine;
using UiPath.Connected.Updater.Core.Engine.Polling;
using UiPath.Connected.Updater.Core.Installation;
using UiPath.Connected.Updater.Core.Logging;
using UiPath.Connected.Updater.Core.MopNinja;
using UiPath.Connected.Updater.Core.Online;
using UiPath.Connected.Updater.Core.Platform;
using UiPath.Connected.Updater.Core.Registry;
using UiPath.Connected.Updater.Core.Service;
using UiPath.Connected.Updater.Core.StateManagement;
using UiPath.Connected.Updater.Core.TemporaryDownloads;
using UiPath.Connected.Updater.Core.Telemetry;
using UiPath.Connected.Updater.Core.Time;
using UiPath.Connected.Updater.Download.DependencyInjection;
using UiPath.Connected.Updater.Shared.EnvironmentVariables;
using UiPath.Connected.Updater.Shared.GroupPolicy;
using UiPath.Connected.Updater.Shared.Online;
using UiPath.Connected.Updater.Shared.Rollout;
using UiPath.Updater.Communication;

namespace UiPath.Updater.Core.ServicesConfiguration
{
    /// <summary>
    /// Supplies one partial set of registrations; each service type appears only once in this
    /// method.
    /// </summary>
    public class UpdaterCoreConfiguration : IPartialConfiguration
    {
        public IServiceCollection GetRegisteredServices()
        {
            var services = new ServiceCollection();

            // Singleton registrations yield one instance per built provider, shared by every
            // consumer that resolves it.
            services.AddSingleton<IEngine, Engine>();
            services.AddSingleton<IChangeSessionWindow, ChangeSessionWindow>();
            services.AddSingleton<IEngineState, EngineState>();
            services.AddSingleton<IFileSystem, FileSystem>();
            services.AddSingleton<IPollingGenerator, PollingGenerator>();
            services.AddSingleton<IUpdateChecker, UpdateChecker>();
            services.AddSingleton<IChannelMigrationService, ChannelMigrationService>();
            services.AddSingleton<IApplicationConstants, ApplicationConstants>();
            services.AddSingleton<IStateManager, StateManager>();
            services.AddSingleton<ILastUpdateErrorStore, LastUpdateErrorStore>();
            services.AddSingleton<IKeyValueSerializer, KeyValueSerializer>();
            services.AddSingleton<IChannelProvider, ChannelProvider> ();
            // Transient registrations create a new instance on each resolution; a singleton that
            // takes one in its constructor keeps that single instance for its whole life.
            services.AddTransient<IProxySettingsSource, ProxySettingsSource>();
            services.AddTransient<IOnlineClient, OnlineClient>();
            // The factory lets a long-lived consumer ask for a new IOnlineClient on each call
            // instead of holding one, since every invocation resolves the transient registration
            // again from the provider that built the delegate.
            services.AddSingleton<Func<IOnlineClient>>(serviceProvider => () => serviceProvider.GetRequiredService<IOnlineClient>());
            services.AddSingleton<IChannelsListCache, ChannelsListCache>();
            services.AddSingleton<IPlatformDefinitionProvider, PlatformDefinitionProvider>();
            services.AddSingleton<ILocalDownloads, LocalDownloadsRepository>();
            services.AddSingleton<IPlatformRepository, PlatformRepository>();
            services.AddSingleton<ISetupCommunication, SetupCommunication>();
            services.AddSingleton<IInstallerInstaller, InstallerInstaller>();
            services.AddSingleton<ICommandListener, CommandListener>();
            services.AddSingleton<IPipeNameManager, PipeNameManager>();
            services.AddSingleton<IPipeClient, TestClient>();
            services.AddSingleton<IPipeServer, UiPath.Connected.Updater.Communication.Server>();
            services.AddSingleton<IConfigurationProvider, ConfigurationProvider>();
            services.AddSingleton<IChannelRegistryWriter,ChannelRegistryWriter>();
            services.AddSingleton<IDelayCoordinator, DelayCoordinator>();
            services.AddSingleton<IMsiRetryCooldown, MsiRetryCooldown>();
            services.AddSingleton<IFailedInstallRollback, NoFailedInstallRollback>();
            services.AddSingleton<IRolloutChecker, RolloutChecker>();
            services.AddSingleton<IFileLogging, FileLogging>();
            // A prebuilt instance is registered, so the container returns this exact object and
            // never constructs another; its string argument is fixed here.
            services.AddSingleton<IActivityConfig>(new ActivityConfig("UiPath.Connected.Updater"));
            services.AddSingleton<ITelemetry, ZeusTelemetry>();
            services.AddSingleton<IPollingTelemetryThrottle, PollingTelemetryThrottle>();
            services.AddSingleton<IInstallerConfigurationFileHandler, InstallerConfigurationFileHandler>();
            services.AddSingleton<IServiceHost, ServiceHost>();
            services.AddSingleton<IEnvironmentVariableService, EnvironmentVariableService>();
            services.AddSingleton<IGroupPolicyService, GroupPolicyService>();
            services.AddTransient<IStateReader, StateReader>();
            services.AddSingleton<ITimeProvider, SystemTimeProvider>();
            services.AddSingleton<IMopNinja, MopNinja>();
            services.AddSingleton<IPlatformService, PlatformService>();
            // The factory runs at first resolution only; the revocation flag read from environment
            // variables at that moment stays with the singleton, so later changes to the variable
            // are not picked up.
            services.AddSingleton<IAuthenticode, Authenticode>(sp => new Authenticode(sp.GetRequiredService<IEnvironmentVariableService>().IsCertRevocationOffline()));

            services.AddSingleton<IFileHash, FileHash>();
            services.AddSingleton<IFileValidator, FileValidator>();
            services.AddSingleton<IJsonSigner, JsonSigner>();
            services.AddSingleton<ICertificateValidator, CertificateValidator>();
            // Passes isLocalMachine as true and takes the offline-revocation choice from
            // UseOfflineRevocation; the transient proxy source resolved here is consulted once,
            // and only its emptiness check reaches the chain provider.
            services.AddSingleton<ICertificateChainProvider>(sp => new CertificateChainProvider(isLocalMachine: true, useOfflineRevocation: UseOfflineRevocation(
                    sp.GetRequiredService<IEnvironmentVariableService>(),
                    sp.GetRequiredService<IProxySettingsSource>())));

            // Logging registrations are appended to the same collection just before it is
            // returned, so they travel with the rest.
            LogWithTraces.RegisterLogger(services);

            return services;
        }

        /// <summary>
        /// Returns true if the environment variable service reports offline revocation, or if any
        /// proxy is configured; e.g. offline flag false with a proxy set gives true, and false with
        /// no proxy gives false. The environment check runs first and short-circuits the proxy
        /// check.
        /// </summary>
        internal static bool UseOfflineRevocation(
            IEnvironmentVariableService environmentVariableService,
            IProxySettingsSource proxySettingsSource)
        {
            return environmentVariableService.IsCertRevocationOffline() || !proxySettingsSource.IsNullOrEmpty;
        }
    }
}
