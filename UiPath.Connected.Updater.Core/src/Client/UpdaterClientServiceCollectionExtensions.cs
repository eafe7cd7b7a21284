using System.Runtime.InteropServices;
using Microsoft.Extensions.DependencyInjection;
using UiPath.Connected.Updater.Api;
using UiPath.Connected.Updater.Core.ApplicationConstants;
using UiPath.Updater.Core.ServicesConfiguration;

namespace UiPath.Connected.Updater.Client;

public static class UpdaterClientServiceCollectionExtensions
{
    /// <summary>
    /// Registers what a client of the updater resolves (pipe names and client, telemetry, file logging) on top of
    /// the core registrations, for the given scope and identity.
    /// </summary>
    public static IServiceCollection AddUpdaterClient(this IServiceCollection services, bool perUser, IHostIdentity identity)
    {
        services.AddSingleton<IUpdaterService>(UpdaterService.Create(perUser));
        services.AddSingleton<ICoreHostConstants>(new ClientHostConstants(identity, perUser));
        foreach (var descriptor in new UpdaterCoreConfiguration().GetRegisteredServices())
        {
            services.Add(descriptor);
        }
        return services;
    }

    /// <summary>
    /// The host constants of a client: its identity, and the data folder of the scope it talks to.
    /// </summary>
    private sealed class ClientHostConstants(IHostIdentity identity, bool perUser) : ICoreHostConstants
    {
        public string LogFileName => identity.LogFileName;
        public CoreHostType HostType => identity.HostType;
        public string GetUpdaterVersion() => identity.GetUpdaterVersion();
        public TimeSpan DefaultDelay => TimeSpan.FromDays(1);

        public string ApplicationDataFolder => RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
            ? perUser
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support")
                : Path.Combine("/Library", "Application Support")
            : Environment.GetFolderPath(perUser ? Environment.SpecialFolder.LocalApplicationData : Environment.SpecialFolder.CommonApplicationData);
    }
}
