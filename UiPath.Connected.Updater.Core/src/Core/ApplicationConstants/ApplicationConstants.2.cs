/*
 * Resolves the updater's fixed file and folder locations once, at construction. The install
 * directory and product root come from assembly locations. A data folder tree sits under the
 * host's application data folder, and the constructor creates it if it is missing. All other
 * values are constants or are computed on each access. Apart from creating those two data folders,
 * the class only exposes paths and does not touch the files they point to.
 */
using System.IO.Abstractions;
using System.Reflection;
using System.Runtime;

namespace UiPath.Connected.Updater.Core.ApplicationConstants;

internal class ApplicationConstants : IApplicationConstants
{
    private const string STATE_FILENAME = "UiPathUpdaterState.json";
    private const string CONFIGURATION_FILENAME = "UiPathUpdaterConfiguration.json";
    private const string PLATFORM_STORAGE_FOLDER_NAME = "Platforms";
    private const string CONNECTED_FOLDER = "UiPathConnected";
    private const string APP_FOLDER = "Updater";
    private const string DOWNLOAD_FOLDER = "Downloads";
    private const string INSTALLER_CONFIG_FILE_NAME = "installer.config.json";
    private readonly IFileSystem _fileSystem;
    public string StateFilePath { get; private set; }
    public string DownloadFolderPath { get; private set; }
    public string UpdaterInstallationDirectory { get; }
    public string TemporaryDownloadFolderName => "TemporaryDownloads";

    public string PlatformStorageFolder { get; private set; }

    public bool DownloadUsingBITS => true;

    public string ApplicationUserHostName => $@"UiPath.Connected.Updater.UserHost.exe";

    public string InstallerFolderName => "Installer";

    /// <summary>
    /// Only Windows adds the .exe suffix.
    /// </summary>
    public string InstallerExecutableName => "UiPath.Connected.Installer.Cli" + (OperatingSystem.IsWindows() ? ".exe" : "");

    public string ProductRoot { get; protected set; }

    /// <summary>
    /// The location of the configuration of the updater
    /// </summary>
    public string ConfigurationFileName { get; private set; }

    public const string TELEMETRY_ACTIVITY_SOURCE_NAME = "UiPath.Connected.Updater";

    /// <summary>
    /// The path of the user host executable next to the currently executing assembly
    /// </summary>
    public string LocalProcessPath { get; private set; }

    /// <summary>
    /// Initializes all application's critical elements 
    /// </summary>
    public ApplicationConstants(IFileSystem fileSystem, ICoreHostConstants coreHostConstants)
    {
        _fileSystem = fileSystem;

        // GetType() follows the runtime type. A derived class in another assembly would therefore
        // place UpdaterInstallationDirectory next to that assembly, while LocalProcessPath below
        // uses the assembly holding this class.
        string updaterPath = GetType().Assembly.Location;
        UpdaterInstallationDirectory = _fileSystem.Path.GetDirectoryName(updaterPath) ?? throw new InvalidOperationException();

        // The product root is one level up. For example, an assembly at <root>\Updater\x.dll gives
        // UpdaterInstallationDirectory <root>\Updater and ProductRoot <root>. Either step throws
        // when no directory can be derived.
        ProductRoot = _fileSystem.Directory.GetParent(UpdaterInstallationDirectory)?.FullName ?? throw new InvalidOperationException();

        string remoteProcessesFolder = coreHostConstants.ApplicationDataFolder;
        // Each level of ApplicationDataFolder\UiPathConnected\Updater is ensured in turn. The
        // Downloads and Platforms subfolders are only combined below, never created here.
        var applicationDataFolder = _fileSystem.Path.Combine(remoteProcessesFolder, CONNECTED_FOLDER);
        if (!_fileSystem.Directory.Exists(applicationDataFolder))
            _fileSystem.Directory.CreateDirectory(applicationDataFolder);

        applicationDataFolder = _fileSystem.Path.Combine(applicationDataFolder, APP_FOLDER);
        if (!_fileSystem.Directory.Exists(applicationDataFolder))
            _fileSystem.Directory.CreateDirectory(applicationDataFolder);

        DownloadFolderPath = _fileSystem.Path.Combine(applicationDataFolder, DOWNLOAD_FOLDER);
        PlatformStorageFolder = _fileSystem.Path.Combine(applicationDataFolder, PLATFORM_STORAGE_FOLDER_NAME);

        // The state, configuration and installer config file paths all sit directly in the Updater
        // data folder. ConfigurationFileName holds a full path, not a bare name.
        StateFilePath = _fileSystem.Path.Combine(applicationDataFolder, STATE_FILENAME);

        ConfigurationFileName = _fileSystem.Path.Combine(applicationDataFolder, CONFIGURATION_FILENAME);
        InstallerConfigFilePath = _fileSystem.Path.Combine(applicationDataFolder, INSTALLER_CONFIG_FILE_NAME);

        var executePath = Assembly.GetExecutingAssembly().Location;
        var localAssemblyDirectory = _fileSystem.Path.GetDirectoryName(executePath) ?? throw new InvalidOperationException("Cannot determine local assembly directory.");
        LocalProcessPath = _fileSystem.Path.Combine(localAssemblyDirectory, ApplicationUserHostName);
    }

    public string InstallerConfigFilePath { get; private set; }
}
