using System;
using UiPath.Connected.Updater.Shared.Online.DataModels;

namespace UiPath.Connected.Updater.Shared
{
    /// <summary>
    /// Centralizes all repetitive hardcoded literals like file names, extensions, etc.
    /// </summary>
    public static class Conventions
    {
        // Standardized format for all packages except updater for simple parsing: Family.Name.Version
        public const string PackageFilenameFamilyPrefix = "UiPath.Connected.";
        public const string PackageFilenameSuffix = ".zip";

        /// <summary>
        /// File name for updater versions, kept in the format UiPathPlatform.xxx.msi for backwards compatibility.
        /// </summary>
        public const string UpdaterFilenamePrefix = "UiPathPlatform.";
        public const string UpdaterFilenameDefaultSuffix = ".msi";

        public static string GetFilename(string name, string version)
        {
            // e.g. ("Robot", "1.0.0") gives "UiPath.Connected.Robot.1.0.0.zip".
            return $"{PackageFilenameFamilyPrefix}{name}.{version}{PackageFilenameSuffix}";
        }

        public static string GetUpdaterFilename(string version, string extension)
        {
            // A null extension falls back to ".msi"; otherwise a dot is added, e.g. ("1.2", "exe")
            // gives "UiPathPlatform.1.2.exe".
            return extension != null ? UpdaterFilenamePrefix + version + "." + extension : UpdaterFilenamePrefix + version + UpdaterFilenameDefaultSuffix;
        }

        public static string GetUniqueFileName(this Package package)
        {
            return GetFilename(package.Name, package.Version);
        }

        public static bool IsOfflineChannel(string channel)
        {
            // Matching is case-insensitive, so "Offline" also counts as the offline channel.
            return string.Equals(channel, OfflineChannel, StringComparison.OrdinalIgnoreCase);
        }

        public static readonly string UPDATER_VERSION_REGISTRY_KEY = "Software\\UiPath\\Connected\\";

        public const string OfflineChannel = "offline";

        /// <summary>
        /// Used as the module name and prefix for the installer package.
        /// </summary>
        public const string InstallerModuleName = "Installer";
        /// <summary>
        /// Evaluates to "UiPath.Connected.Installer.".
        /// </summary>
        public const string InstallerPackageFilenamePrefix = PackageFilenameFamilyPrefix + InstallerModuleName + ".";
    }
}
