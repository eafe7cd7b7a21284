/*
 * Builds the dependency-injection registrations for the updater core and returns them as a new
 * ServiceCollection. Most services are singletons; proxy settings, the online client and the state
 * reader are transient, and the online client is also exposed through a singleton factory
 * delegate. Certificate-chain and Authenticode services are built by factories that read the
 * revocation mode from environment variables and proxy settings when first resolved. Nothing is
 * constructed here: constructors and factories run only when a built provider resolves a service,
 * so a registration may depend on one added later in the method.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using UiPath.Connected.Updater.Client;
using UiPath.Connected.Updater.Client.Logging;
using UiPath.Connected.Updater.Client.Telemetry;
using UiPath.Connected.Updater.Communication;
using UiPath.Connected.Updater.Core;
using UiPath.Connected.Updater.Core.ApplicationConstants;
using UiPath.Connected.Updater.Core.Logging;
using UiPath.Connected.Updater.Core.Authenticode;
using UiPath.Connected.Updater.Core.Command;
using UiPath.Connected.Updater.Core.Delay;
using UiPath.Connected.Updater.Core.Communication;
using UiPath.Connected.Updater.Core.Engine;
using UiPath.Connected.Updater.Core.Engine.Polling;
using UiPath.Connected.Updater.Core.Installation;
using UiPath.Connected.Updater.Core.MopNinja;
using UiPath.Connected.Updater.Core.Online;
using UiPath.Connected.Updater.Core.Platform;
using UiPath.Connected.Updater.Core.Registry;
using UiPath.Connected.Updater.Core.Service;
using UiPath.Connected.Updater.Core.StateManagement;
using UiPath.Connected.Updater.Core.TemporaryDownloads;
using UiPath.Connected.Updater.Core.Time;
using UiPath.Connected.Updater.Download.DependencyInjection;
using UiPath.Connected.Updater.Shared.EnvironmentVariables;
using UiPath.Connected.Updater.Shared.GroupPolicy;
using UiPath.Connected.Updater.Shared.Online;
using UiPath.Updater.Communication;
using System.IO.Abstractions;
using UiPath.Connected.Package.Api.JsonSigning.Validation;
using UiPath.Connected.Package.Api.JsonSigning;
using UiPath.Connected.Package.Api.Packaging.Validate;
using UiPath.Connected.Package.Api.Packaging;
using UiPath.Connected.Updater.Core.Telemetry;
using UiPath.Connected.Updater.Shared.Rollout;

namespace UiPath.Updater.Core.ServicesConfiguration
{
    /// <summary>
    /// Hands its registrations back through GetRegisteredServices instead of adding them to a
    /// collection it is given.
    /// </summary>
    public class UpdaterCoreConfiguration : IPartialConfiguration
    {
        /// <summary>
        /// Offline revocation is chosen when the environment requests it or when any proxy setting
        /// is present; with no environment flag but a configured proxy the result is true, and with
        /// neither it is false.
        /// </summary>
        internal static bool UseOfflineRevocation(
            IEnvironmentVariableService environmentVariableService,
            IProxySettingsSource proxySettingsSource)
            => environmentVariableService.IsCertRevocationOffline() || !proxySettingsSource.IsNullOrEmpty;
        
        /// <summary>
        /// Returns a fresh collection on every call, so repeated calls never share registrations.
        /// </summary>
        public IServiceCollection GetRegisteredServices()
        {
            var serviceCollection = new ServiceCollection();
            
            // Singletons
            serviceCollection.AddSingleton<IEngine, UiPath.Connected.Updater.Core.Engine.Engine>();
            serviceCollection.AddSingleton<IChangeSessionWindow, ChangeSessionWindow>();
            serviceCollection.AddSingleton<IInstallTreeProbe, NoInstallTreeProbe>();
            serviceCollection.AddSingleton<IEngineState, EngineState>();
            serviceCollection.AddSingleton<IFileSystem, FileSystem>();
            serviceCollection.AddSingleton<IPollingGenerator, PollingGenerator>();
            serviceCollection.AddSingleton<IUpdateChecker, UpdateChecker>();
            serviceCollection.AddSingleton<IChannelMigrationService, ChannelMigrationService>();
            serviceCollection.AddSingleton<IApplicationConstants, UiPath.Connected.Updater.Core.ApplicationConstants.ApplicationConstants>();
            serviceCollection.AddSingleton<IStateManager, StateManager>();
            serviceCollection.AddSingleton<ILastUpdateErrorStore, LastUpdateErrorStore>();
            serviceCollection.AddSingleton<IKeyValueSerializer, KeyValueSerializer>();
            serviceCollection.AddSingleton<IChannelProvider, ChannelProvider>();
            // Transient, so each resolution constructs a new proxy-settings source; a singleton
            // that takes it in its constructor keeps the one it first received.
            serviceCollection.AddTransient<IProxySettingsSource, ProxySettingsSource>();
            serviceCollection.AddTransient<IOnlineClient, OnlineClient>();
            // The singleton delegate lets long-lived consumers get a new OnlineClient on every
            // call, instead of holding the one transient instance injected when they were
            // constructed.
            serviceCollection.AddSingleton<Func<IOnlineClient>>(provider =>
            {
                // Resolves from the provider passed to the singleton factory, so each call follows
                // the transient registration above.
                IOnlineClient OnlineClientFactory()
                {
                    return provider.GetRequiredService<IOnlineClient>();
                }

                return OnlineClientFactory;
            });
            serviceCollection.AddSingleton<IChannelsListCache, ChannelsListCache>();
            serviceCollection.AddSingleton<IPlatformDefinitionProvider, PlatformDefinitionProvider>();
            serviceCollection.AddSingleton<ILocalDownloads, LocalDownloadsRepository>();
            serviceCollection.AddSingleton<IPlatformRepository, PlatformRepository>();
            serviceCollection.AddSingleton<ISetupCommunication, SetupCommunication>();
            serviceCollection.AddSingleton<IInstallerInstaller, InstallerInstaller>();
            serviceCollection.AddSingleton<IMetadataPreservingArchive, UnavailableMetadataPreservingArchive>();
            serviceCollection.AddSingleton<IInstallerBundleRegistration, NoOpInstallerBundleRegistration>();
            serviceCollection.AddSingleton<IRunningProcessProbe, RunningProcessProbe>();
            serviceCollection.AddSingleton<ICommandListener, CommandListener>();
            serviceCollection.AddSingleton<IPipeNameManager, PipeNameManager>();
            serviceCollection.AddSingleton<IPipeClient, UiPath.Connected.Updater.Client.Communication.DefaultWaitPipeClient>();
            serviceCollection.AddSingleton<IPipeServer, Server>();
            serviceCollection.AddSingleton<IConfigurationProvider, UiPath.Connected.Updater.Core.StateManagement.ConfigurationProvider>();
            serviceCollection.AddSingleton<IChannelRegistryWriter, ChannelRegistryWriter>();
            serviceCollection.AddSingleton<IDelayCoordinator, DelayCoordinator>();
            serviceCollection.AddSingleton<IMsiRetryCooldown, MsiRetryCooldown>();
            serviceCollection.AddSingleton<IFailedInstallRollback, NoFailedInstallRollback>();
            serviceCollection.AddSingleton<IRolloutChecker, RolloutChecker>();
            // Maps IHostIdentity onto the registered ICoreHostConstants instance; resolution
            // throws InvalidOperationException when none is registered, and the singleton keeps
            // the first instance it obtains.
            serviceCollection.AddSingleton<IHostIdentity>(sp =>
                sp.GetRequiredService<ICoreHostConstants>());
            serviceCollection.AddSingleton<IFileLogging, FileLogging>();
            // Registered as a ready-made instance, so every consumer receives the same
            // ActivityConfig with this fixed name.
            serviceCollection.AddSingleton<IActivityConfig>(new ActivityConfig("UiPath.Connected.Updater"));
            serviceCollection.AddSingleton<ITelemetry, ZeusTelemetry>();
            serviceCollection.AddSingleton<IFileValidator, FileValidator>();
            serviceCollection.AddSingleton<IJsonSigner, JsonSigner>();
            serviceCollection.AddSingleton<ICertificateValidator, CertificateValidator>();
            // The factory runs once, on first resolution, so the revocation mode is fixed for the
            // provider's lifetime even though IProxySettingsSource is transient; later proxy
            // changes do not reach this chain provider.
            serviceCollection.AddSingleton<ICertificateChainProvider>(provider =>
            {
                var chainProvider = new CertificateChainProvider(
                    true,
                    UseOfflineRevocation(
                        provider.GetRequiredService<IEnvironmentVariableService>(),
                        provider.GetRequiredService<IProxySettingsSource>()));
                return chainProvider;
            });
            serviceCollection.AddSingleton<IFileHash, FileHash>();
            // Unlike the chain provider, Authenticode reads only the environment flag: with a
            // proxy configured and no flag set, the chain provider uses offline revocation while
            // Authenticode receives false.
            serviceCollection.AddSingleton<IAuthenticode>(sp =>
                new Authenticode(sp.GetRequiredService<IEnvironmentVariableService>().IsCertRevocationOffline()));
            serviceCollection.AddSingleton<IPlatformService, PlatformService>();
            serviceCollection.AddSingleton<ITimeProvider, SystemTimeProvider>();
            serviceCollection.AddSingleton<IMopNinja, UiPath.Connected.Updater.Core.MopNinja.MopNinja>();
            // Transient, so every consumer gets its own StateReader instance.
            serviceCollection.AddTransient<IStateReader, StateReader>();
            // Registered after the factories above that resolve it; this works because those
            // factories run only when the provider resolves them, not while the collection is
            // being filled.
            serviceCollection.AddSingleton<IEnvironmentVariableService, EnvironmentVariableService>();
            serviceCollection.AddSingleton<IGroupPolicyService, GroupPolicyService>();
            serviceCollection.AddSingleton<IPollingTelemetryThrottle, PollingTelemetryThrottle>();
            serviceCollection.AddSingleton<IInstallerConfigurationFileHandler, InstallerConfigurationFileHandler>();
            serviceCollection.AddSingleton<IServiceHost, ServiceHost>();

            // Lets LogWithTraces add its registrations to this collection after the core services,
            // just before it is returned.
            LogWithTraces.RegisterLogger(serviceCollection);

            return serviceCollection;
        }
    }
}
