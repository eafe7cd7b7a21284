using Microsoft.Extensions.DependencyInjection;
using UiPath.Connected.Updater.Core.Authenticode;
using UiPath.Connected.Updater.Core.Installation;

namespace UiPath.Connected.MacOS.Updater.Shared;

public static class MacOsServiceOverrides
{
    /// <summary>
    /// Registers the macOS parts that replace the core defaults. Call it after the core registrations: the last
    /// registration wins.
    /// </summary>
    public static IServiceCollection AddMacOsServiceOverrides(this IServiceCollection services)
    {
        services.AddSingleton<IMetadataPreservingArchive, DittoArchive>();
        services.AddSingleton<IInstallerBundleRegistration, LaunchServicesInstallerBundleRegistration>();
        services.AddSingleton<IAuthenticode, MacOsCodeSignature>();
        return services;
    }
}
