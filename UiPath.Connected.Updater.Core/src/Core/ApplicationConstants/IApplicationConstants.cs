/*
 * Declares the read-only layout values the updater relies on: install, download, state,
 * configuration and installer paths. It also declares the host-supplied values they depend on: the
 * application data folder, a default delay and whether an unknown updater version is fatal.
 */
using UiPath.Connected.Updater.Client;
namespace UiPath.Connected.Updater.Core.ApplicationConstants
{
    public interface IApplicationConstants
    {
        string UpdaterInstallationDirectory { get; }
        string DownloadFolderPath { get; }
        bool DownloadUsingBITS { get; }
        string PlatformStorageFolder { get; }
        string ApplicationUserHostName { get; }
        string StateFilePath { get; }
        string InstallerFolderName { get; }
        string InstallerExecutableName { get; }
        string InstallerConfigFilePath { get; }
        string ProductRoot { get; }
        string ConfigurationFileName { get; }
        string LocalProcessPath { get; }
    }

    public interface ICoreHostConstants:IHostIdentity
    {
        string ApplicationDataFolder { get; }
        /// <summary>
        /// Default interface member: hosts that do not override it get false.
        /// </summary>
        bool UnknownUpdaterVersionIsFatal => false;
        TimeSpan DefaultDelay { get; }
    }
}
