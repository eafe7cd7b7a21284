/*
 * Computes the updater's file-system layout once, in the constructor, and exposes it through
 * IApplicationConstants. The install side comes from where the assembly sits on disk: its folder
 * is the updater directory, and that folder's parent is the product root. The data side lives in
 * UiPathConnected/Updater under the host-supplied application data folder. The constructor creates
 * these two folders if they are missing, then combines the download, platform, state,
 * configuration and installer-config paths beneath them. Every path and directory call goes
 * through the injected IFileSystem rather than static System.IO.
 */
using System.IO.Abstractions;
using System.Reflection;
using System.Runtime.InteropServices;
namespace UiPath.Connected.Updater.Core.ApplicationConstants
{
    /// <summary>
    /// Every path value is fixed once the constructor finishes, because setters are private or
    /// protected. ProductRoot is the exception: a derived class may reassign it.
    /// </summary>
    internal class ApplicationConstants : IApplicationConstants
    {
        public string StateFilePath { get; private set; }
        public string DownloadFolderPath { get; private set; }
        public string UpdaterInstallationDirectory { get; }
        public string TemporaryDownloadFolderName { get => "TemporaryDownloads"; }
        public string PlatformStorageFolder { get; private set; }
        /// <summary>
        /// Fixed at true; nothing in this class changes it.
        /// </summary>
        public bool DownloadUsingBITS { get => true; }
        public string ApplicationUserHostName { get => "UiPath.Connected.Updater.UserHost.exe"; }
        public string InstallerFolderName { get => "Installer"; }
        /// <summary>
        /// Chosen on each read: on Windows the name carries the .exe suffix, elsewhere it is the
        /// bare name.
        /// </summary>
        public string InstallerExecutableName { get => RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "UiPath.Connected.Installer.Cli.exe" : "UiPath.Connected.Installer.Cli"; }
        public string ProductRoot { get; protected set; }
        public string ConfigurationFileName { get; private set; }
        public string LocalProcessPath { get; private set; }
        public string InstallerConfigFilePath { get; private set; }
        private readonly IFileSystem _fileSystem;
        private const string STATE_FILENAME = "UiPathUpdaterState.json";
        private const string CONFIGURATION_FILENAME = "UiPathUpdaterConfiguration.json";
        private const string PLATFORM_STORAGE_FOLDER_NAME = "Platforms";
        private const string CONNECTED_FOLDER = "UiPathConnected";
        private const string APP_FOLDER = "Updater";
        private const string DOWNLOAD_FOLDER = "Downloads";
        private const string INSTALLER_CONFIG_FILE_NAME = "installer.config.json";

        public ApplicationConstants(IFileSystem fileSystem, ICoreHostConstants coreHostConstants)
        {
            _fileSystem = fileSystem;

            // GetType() gives the runtime type, so a derived class in another assembly would move
            // these two paths, while LocalProcessPath below uses this constructor's assembly.
            // Example: a location of /opt/p/u/a.dll gives /opt/p/u as UpdaterInstallationDirectory
            // and /opt/p as ProductRoot.
            var currentUpdaterPath = GetType().Assembly.Location;
            UpdaterInstallationDirectory = _fileSystem.Path.GetDirectoryName(currentUpdaterPath) ?? throw new InvalidOperationException();
            // Throws InvalidOperationException when the updater directory has no parent, as at a
            // file-system root.
            ProductRoot = _fileSystem.Directory.GetParent(UpdaterInstallationDirectory)?.FullName ?? throw new InvalidOperationException();

            // data folder should be independent from UiPath
            var localAppDataPath = coreHostConstants.ApplicationDataFolder;

            // data folder is in UiPathConnected folder
            var connectedFolderPath = _fileSystem.Path.Combine(localAppDataPath, CONNECTED_FOLDER);
            // The parent folder is ensured before the Updater subfolder, and any failure to create
            // either one propagates out of the constructor.
            if (!_fileSystem.Directory.Exists(connectedFolderPath))
                _fileSystem.Directory.CreateDirectory(connectedFolderPath);

            // data folder is in Updater folder
            var folderPath = _fileSystem.Path.Combine(connectedFolderPath, APP_FOLDER);
            if (!_fileSystem.Directory.Exists(folderPath))
                _fileSystem.Directory.CreateDirectory(folderPath);
            // These lines only combine paths: Downloads and Platforms are not created here, and
            // the state, configuration and installer-config files may not exist yet.
            DownloadFolderPath = _fileSystem.Path.Combine(folderPath, DOWNLOAD_FOLDER);
            PlatformStorageFolder = _fileSystem.Path.Combine(folderPath, PLATFORM_STORAGE_FOLDER_NAME);
            StateFilePath = _fileSystem.Path.Combine(folderPath, STATE_FILENAME);
            ConfigurationFileName = _fileSystem.Path.Combine(folderPath, CONFIGURATION_FILENAME);

            InstallerConfigFilePath = _fileSystem.Path.Combine(folderPath, INSTALLER_CONFIG_FILE_NAME);

            var localAssemblyLocation = Assembly.GetExecutingAssembly().Location;
            var dirName = _fileSystem.Path.GetDirectoryName(localAssemblyLocation) ?? throw new InvalidOperationException("Cannot determine local assembly directory.");
            // The user-host executable is expected beside the executing assembly; this line does
            // not check that it exists.
            LocalProcessPath = _fileSystem.Path.Combine(dirName, ApplicationUserHostName);
        }
    }
}
