/*
 * Returns a new collection on each call, registering the package downloader, the BITS wrapper and
 * the three job factories as singletons. A provider built from it therefore shares a single
 * PackageDownloader and its job list.
 */
using Microsoft.Extensions.DependencyInjection;
using UiPath.Connected.Updater.Download.Background;
using UiPath.Connected.Updater.Download.FileSystem;
using UiPath.Connected.Updater.Download.WebDownload;

namespace UiPath.Connected.Updater.Download.DependencyInjection;

public class UpdaterDownloadConfiguration : IPartialConfiguration
{
    public IServiceCollection GetRegisteredServices()
    {
        IServiceCollection services = new ServiceCollection();

        services.AddSingleton<IPackageDownloader, PackageDownloader>();
        services.AddSingleton<IBitsDownloader, BitsDownloader>();

        services.AddSingleton<IFileDownloadJobFactory, FileDownloadJobFactory>();
        services.AddSingleton<IWebDownloadJobFactory, WebDownloadJobFactory>();
        services.AddSingleton<IBITSDownloadJobFactory, BITSDownloadJobFactory>();

        return services;
    } 
}
