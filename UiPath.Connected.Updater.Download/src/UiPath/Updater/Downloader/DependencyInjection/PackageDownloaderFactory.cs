/*
 * Builds a fresh service provider on each call, so every downloader returned has its own
 * singletons and its own job list.
 */
using Microsoft.Extensions.DependencyInjection;
using UiPath.Connected.Updater.Download;
using UiPath.Connected.Updater.Download.DependencyInjection;

namespace UiPath.Updater.Downloader.DependencyInjection
{
    public static class PackageDownloaderFactory
    {
        public static IPackageDownloader Create()
        {
            UpdaterDownloadConfiguration configuration = new UpdaterDownloadConfiguration();
            return configuration.GetRegisteredServices().BuildServiceProvider().GetService<IPackageDownloader>();
        }
    }
}
