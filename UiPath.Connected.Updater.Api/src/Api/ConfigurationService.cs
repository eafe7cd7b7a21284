/*
 * Reads, writes and removes the updater's API configuration and installation id for a per-user or
 * per-machine scope, and caches one parsed Configuration per scope. Get builds that cache lazily
 * through ReadConfiguration. ReadConfiguration loads apiconfig.json, fills in or rebases the
 * updater app path, and resolves the installation id through a macOS-style or Windows-style store
 * chosen once at construction. Set, Remove and EnsureInstallationId each clear the scope's cache
 * in a finally block, so the next Get reads from disk again even when a write throws. Every path
 * derives from ResolveRootFolder, which picks a root folder for each OS and scope.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using UiPath.Connected.Updater.Api.Config;
using UiPath.Connected.Updater.Api.Extensions;
using UiPath.Connected.Updater.Api.FileSystem;

namespace UiPath.Connected.Updater.Api
{
    internal class ConfigurationService : IConfigurationService
    {
        private readonly IFileSystemAbstraction _fileSystem;
        /// <summary>
        /// Selects MacOsInstallationIdStore (true) or WindowsInstallationIdStore (false) wherever
        /// an installation id is read, saved or ensured.
        /// </summary>
        private readonly bool _useHostnameFreeInstallationId;

        // The parsed configuration is cached per scope. Set and Remove
        // invalidate the cache.
        private Config.Configuration _perUserConfig;
        private Config.Configuration _perMachineConfig;

        /// <summary>
        /// The public constructor turns on the hostname-free id store exactly when the process runs
        /// on macOS.
        /// </summary>
        public ConfigurationService(IFileSystemAbstraction fileSystem)
            : this(fileSystem, RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        { }

        // The flag is an explicit seam so both storage paths stay
        // exercisable through the public Set/Get/Remove methods on any
        // host OS.
        internal ConfigurationService(IFileSystemAbstraction fileSystem, bool useHostnameFreeInstallationId)
        {
            _fileSystem = fileSystem;
            _useHostnameFreeInstallationId = useHostnameFreeInstallationId;
        }

        internal MacOsInstallationIdStore CreateInstallationIdStore(bool isPerUser)
        {
            // A new store is built on every call from the scope's root folder and the current
            // machine name; this class keeps no store between calls.
            return new MacOsInstallationIdStore(_fileSystem, ResolveRootFolder(isPerUser), Environment.MachineName);
        }

        internal WindowsInstallationIdStore CreateWindowsInstallationIdStore(bool isPerUser)
        {
            return new WindowsInstallationIdStore(_fileSystem, ResolveRootFolder(isPerUser), Environment.MachineName);
        }

        public Config.Configuration Get(bool isPerUser)
        {
            // If the cached configuration points at a macOS legacy root CLI path that is gone from
            // disk, the cache is dropped so ReadConfiguration can rebase the path onto a binary
            // that does exist.
            var nullCache = isPerUser ? _perUserConfig : _perMachineConfig;
            if (nullCache is not null
                && ZeusConventions.IsMacOsLegacyRootCliPath(nullCache.GetUpdaterAppPath())
                && !_fileSystem.File.Exists(nullCache.GetUpdaterAppPath()))
            {
                Invalidate(isPerUser);
            }

            // ??= reads from disk only when the scope has no cached value. ReadConfiguration never
            // returns null, so a result built from a missing apiconfig.json is cached too and is
            // not retried until something invalidates it.
            var current = isPerUser ? (_perUserConfig ??= ReadConfiguration(isPerUser))
                                    : (_perMachineConfig ??= ReadConfiguration(isPerUser: false));
            return current;
        }

        public void Set(bool isPerUser, Config.UpdaterApi apiConfig, Config.LegacyInstallationId installationId)
        {
            // Only the API config path is used here; the installation id goes through the selected
            // store rather than to the second path.
            var (apiConfigPath, _) = GetConfigPaths(isPerUser);
            try
            {
                // The API config is written before the id, so if this write throws the id is not
                // saved; the finally block still clears the cache.
                WriteJsonConfigFile(apiConfigPath, apiConfig);
                if (_useHostnameFreeInstallationId)
                {
                    CreateInstallationIdStore(isPerUser).Save(installationId.InstallationId);
                    return;
                }

                CreateWindowsInstallationIdStore(isPerUser).Save(installationId.InstallationId);
            }
            finally
            {
                Invalidate(isPerUser);
            }
        }

        internal Config.InstallationIdResolution EnsureInstallationId(bool isPerUser)
        {
            Config.InstallationIdResolution resolution;
            try
            {
                resolution = _useHostnameFreeInstallationId
                    ? CreateInstallationIdStore(isPerUser).EnsureExists()
                    : CreateWindowsInstallationIdStore(isPerUser).EnsureExists();
            }
            finally
            {
                // The cache is cleared even when EnsureExists throws, so no configuration built
                // from an older id stays cached.
                Invalidate(isPerUser);
            }
            if (resolution.Source == Config.InstallationIdSource.Regenerated)
            {
                // A regenerated id is authoritative on this pass, so seed the
                // cache with it rather than re-resolving from the store.
                SetCached(isPerUser, ReadConfiguration(isPerUser, resolution));
            }
            // For every source other than Regenerated, the cache stays empty and the next Get
            // resolves the id from the store again.
            return resolution;
        }

        public void Remove(bool isPerUser)
        {
            // Both files are deleted first. A missing parent directory is tolerated, but any other
            // delete error propagates once the finally block has cleared the cache.
            var (apiConfigPath, installationIdPath) = GetConfigPaths(isPerUser);
            try
            {
                DeleteIgnoringMissingDirectory(apiConfigPath);
                DeleteIgnoringMissingDirectory(installationIdPath);

                // The macOS-style store is also asked to remove its data; with the Windows-style
                // store only the file deletions above apply.
                if (_useHostnameFreeInstallationId)
                    CreateInstallationIdStore(isPerUser).Remove();
            }
            finally
            {
                Invalidate(isPerUser);
            }

            // Clean up only insofar as every level is already empty; removal
            // stops at the deepest directory that still holds data.
            var rootFolder = ResolveRootFolder(isPerUser);
            // && short-circuits, so a parent folder is tried only after its child was deleted.
            // Example: if the machine-name folder still holds a file, the first call yields false,
            // UpdateService and UiPath are left untouched, and the second message is traced.
            var allDeleted = _fileSystem.DeleteDirectoryIfEmpty(
                    Path.Combine(rootFolder, "UiPath", "UpdateService", Environment.MachineName))
                && _fileSystem.DeleteDirectoryIfEmpty(
                    Path.Combine(rootFolder, "UiPath", "UpdateService"))
                && _fileSystem.DeleteDirectoryIfEmpty(
                    Path.Combine(rootFolder, "UiPath"));

            if (allDeleted)
            {
                // The message uses backslashes on every OS; it is log text, not a path that gets
                // opened.
                Trace.Write($@"Removed empty directories related to UiPath UpdateService at {rootFolder}\UiPath\UpdateService.");
            }
            else
            {
                Trace.Write($@"Some directories could not be deleted or are not empty: {rootFolder}\UiPath");
            }
        }

        /// <summary>
        /// Only DirectoryNotFoundException is swallowed; any other exception from the delete
        /// reaches the caller.
        /// </summary>
        private void DeleteIgnoringMissingDirectory(string path)
        {
            try
            {
                _fileSystem.File.Delete(path);
            }
            catch (DirectoryNotFoundException)
            {
                Trace.TraceInformation($@"Can't delete {path} (file not found).");
            }
        }

        private void Invalidate(bool isPerUser)
        {
            if (isPerUser)
                _perUserConfig = null;
            else
                _perMachineConfig = null;
        }

        private void SetCached(bool isPerUser, Config.Configuration configuration)
        {
            if (isPerUser)
                _perUserConfig = configuration;
            else
                _perMachineConfig = configuration;
        }

        /// <summary>
        /// Always returns a Configuration. A missing or unreadable file falls back to defaults, and
        /// the id comes from knownResolution when one is given, otherwise from the store.
        /// </summary>
        private Config.Configuration ReadConfiguration(bool isPerUser, Config.InstallationIdResolution? knownResolution = null)
        {
            var (apiConfigPath, _) = GetConfigPaths(isPerUser);

            // Null here means the file was absent, failed to parse or did not deserialize to
            // UpdaterApi; ReadJsonConfigFile traces these cases instead of throwing.
            var apiConfig = ReadJsonConfigFile<Config.UpdaterApi>(apiConfigPath);

            // A present file with a blank app path gets the legacy default. A missing or
            // unreadable file leaves apiConfig null, and a default UpdaterApi is used with
            // usingConnectedPlatform false.
            if (apiConfig is not null && string.IsNullOrWhiteSpace(apiConfig.UpdaterAppPath))
            {
                apiConfig.UpdaterAppPath = ZeusConventions.GetLegacyZeusAppPath(isPerUser);
            }

            // On macOS a Windows agent path is never valid, and a legacy root
            // CLI path may no longer exist — in both cases rebase onto the
            // binary that actually exists.
            if (apiConfig is not null && RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                // Example on macOS: a Windows agent path is replaced unconditionally, while a
                // legacy root CLI path is replaced only when that file is absent. GetMacOsCliPath
                // is handed File.Exists from the file system abstraction.
                if (ZeusConventions.IsWindowsAgentPath(apiConfig.UpdaterAppPath)
                    || (ZeusConventions.IsMacOsLegacyRootCliPath(apiConfig.UpdaterAppPath)
                        && !_fileSystem.File.Exists(apiConfig.UpdaterAppPath)))
                {
                    apiConfig.UpdaterAppPath = ZeusConventions.GetMacOsCliPath(isPerUser, _fileSystem.File.Exists);
                }
            }

            // A known resolution is used as-is rather than re-running the
            // store's resolution.
            var idResolution = knownResolution ?? (_useHostnameFreeInstallationId
                ? CreateInstallationIdStore(isPerUser).ResolveDetailed()
                : CreateWindowsInstallationIdStore(isPerUser).ResolveDetailed());

            // usingConnectedPlatform is true exactly when apiconfig.json was read and parsed; the
            // id's source and any conflict are carried over from the resolution.
            return new Config.Configuration(
                new Config.LegacyInstallationId{ InstallationId = idResolution.Id },
                apiConfig ?? new Config.UpdaterApi(),
                usingConnectedPlatform: apiConfig is not null,
                idResolution.Source,
                idResolution.Conflict);
        }

        /// <summary>
        /// Returns null for a missing file, for any exception while opening or deserializing, or
        /// for a root object that is not a T. Errors are traced and never rethrown.
        /// </summary>
        private T ReadJsonConfigFile<T>(string fileName)
            where T : class
        {
            try
            {
                if (!_fileSystem.File.Exists(fileName))
                {
                    Trace.TraceInformation($"Config file {fileName} not found.");
                    return null;
                }

                using var configFileStream = _fileSystem.File.OpenRead(fileName);

                return new DataContractJsonSerializer(typeof(T)).ReadObject(configFileStream) as T;
            }
            catch (Exception e)
            {
                Trace.TraceError(e.ToString());
                return null;
            }
        }

        private void WriteJsonConfigFile<T>(string fileName, T data)
            where T : class
        {
            // The parent directory is created first so the first write into a fresh root folder
            // can open the file. FileMode.Create truncates an existing file, and unlike reads,
            // write errors propagate.
            _fileSystem.Directory.CreateDirectory(Path.GetDirectoryName(fileName));

            using var stream = _fileSystem.File.Open(fileName, FileMode.Create);

            var jsonSerializer = new DataContractJsonSerializer(typeof(T));

            jsonSerializer.WriteObject(stream, data);
        }

        /// <summary>
        /// Both values are full file paths. Example: per-machine on macOS yields
        /// /Library/Application Support/UiPathConnected/Updater/apiconfig.json.
        /// </summary>
        internal static (string ApiConfigDir, string InstallationIdDir) GetConfigPaths(bool isPerUser)
        {
            var rootFolder = ResolveRootFolder(isPerUser);
            var apiConfigPath = Path.Combine(rootFolder, ToNativePath("UiPathConnected\\Updater\\apiconfig.json"));
            var installationIdPath = Path.Combine(rootFolder, ToNativePath(Config.LegacyInstallationId.File));

            return (apiConfigPath, installationIdPath);
        }

        /// <summary>
        /// macOS uses Application Support under /Library for per-machine scope or under the user's
        /// home Library for per-user scope. Every other OS uses LocalApplicationData for per-user
        /// and CommonApplicationData for per-machine.
        /// </summary>
        internal static string ResolveRootFolder(bool isPerUser)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                if (!isPerUser)
                    return "/Library/Application Support";
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "Library",
                    "Application Support");
            }

            return Environment.GetFolderPath(
                isPerUser ? Environment.SpecialFolder.LocalApplicationData : Environment.SpecialFolder.CommonApplicationData);
        }

        // Relative paths are authored in Windows form; on other hosts the
        // separators map to the local convention.
        private static string ToNativePath(string relativeWindowsPath)
        {
            return relativeWindowsPath.Replace('\\', Path.DirectorySeparatorChar);
        }
    }
}
