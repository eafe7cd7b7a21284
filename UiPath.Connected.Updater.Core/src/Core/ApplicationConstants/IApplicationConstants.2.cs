/*
 * Declares the updater's path and setting lookups, the host-specific values ApplicationConstants
 * needs to build them, and the kinds of host the core can run in.
 */
namespace UiPath.Connected.Updater.Core.ApplicationConstants;
#pragma warning disable CA2211 // Non-constant fields should not be visible
public interface IApplicationConstants
{
    /// <summary>
    /// The location of the current updater
    /// </summary>
    public string UpdaterInstallationDirectory { get; }

    public string DownloadFolderPath { get; }
    public bool DownloadUsingBITS { get; }

    public string PlatformStorageFolder { get; }

    public string ApplicationUserHostName { get; }

    public string StateFilePath { get; }
    string InstallerFolderName { get; }

    string InstallerExecutableName { get; }
    public string InstallerConfigFilePath { get; }
    string ProductRoot { get; }

    /// <summary>
    /// Gets the filename of the configuration.
    /// </summary>
    string ConfigurationFileName { get; }

    string LocalProcessPath { get; }

}

/// <summary>
/// ApplicationDataFolder is the root under which ApplicationConstants builds and creates its
/// UiPathConnected\Updater tree.
/// </summary>
public interface ICoreHostConstants
{
    string LogFileName { get; }
    public CoreHostType HostType { get; }

    public string GetUpdaterVersion();

    public TimeSpan DefaultDelay { get; }

    public string ApplicationDataFolder { get; }
}
/// <summary>
/// HostType reports one of these three kinds.
/// </summary>
public enum CoreHostType
{
    App,
    Service,
    UserHost
};

#pragma warning restore CA2211
