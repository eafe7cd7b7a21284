using System;
using UiPath.Connected.Updater.Shared.Online.DataModels;


namespace UiPath.Connected.Updater.Shared
{
    /// <summary>
    /// Shared package-filename, version, and payload-convention helpers.
    /// </summary>
    public static class Conventions
    {
        /// <summary>Filename family token shared across the client package layout.</summary>
        public const string PackageFilenameFamilyPrefix = "UiPath.Connected.";

        /// <summary>Shared filename suffix for client packages.</summary>
        public const string PackageFilenameSuffix = ".zip";

        /// <summary>Channel name that selects the offline payload channel.</summary>
        public const string OfflineChannel = "offline";

        /// <summary>Prefix of long-term-support channel names.</summary>
        public const string LtsChannelPrefix = "LTS";

        /// <summary>The Connected installer package/module name.</summary>
        public const string InstallerModuleName = "Installer";

        /// <summary>Filename prefix for the Connected installer package.</summary>
        public const string InstallerPackageFilenamePrefix =
            PackageFilenameFamilyPrefix + InstallerModuleName + ".";

        /// <summary>Filename prefix for the updater installer package name.</summary>
        public const string UpdaterFilenamePrefix = "UiPathPlatform.";

        /// <summary>Default filename extension for the updater installer package.</summary>
        public const string UpdaterFilenameDefaultSuffix = ".msi";

        /// <summary>
        /// Returns <see langword="true"/> when <paramref name="channel"/> is the offline payload channel.
        /// </summary>
        public static bool IsOfflineChannel(string channel)
            => string.Equals(channel, OfflineChannel, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Returns <see langword="true"/> when <paramref name="channel"/> starts with the long-term-support prefix.
        /// </summary>
        public static bool IsLtsChannel(string channel)
            => channel?.StartsWith(LtsChannelPrefix, StringComparison.OrdinalIgnoreCase) == true;

        /// <summary>
        /// Returns the package filename for <paramref name="name"/> and <paramref name="version"/>.
        /// </summary>
        public static string GetFilename(string name, string version)
            => $"{PackageFilenameFamilyPrefix}{name}.{version}{PackageFilenameSuffix}";

        /// <summary>
        /// Returns the updater installer package filename for <paramref name="version"/> and
        /// <paramref name="extension"/>.
        /// </summary>
        /// <param name="version">The updater installer version.</param>
        /// <param name="extension">The optional filename extension; defaults to <c>.msi</c> when omitted.</param>
        public static string GetUpdaterFilename(string version, string @extension)
        {
            // The extension is expected without a leading dot. Version "1.2.3" with a null
            // extension gives "UiPathPlatform.1.2.3.msi". With "exe" it gives
            // "UiPathPlatform.1.2.3.exe", while ".exe" would produce "UiPathPlatform.1.2.3..exe".
            // GetFilename follows a similar pattern, so "Installer" and "1.2.3" become
            // "UiPath.Connected.Installer.1.2.3.zip".
            return @extension == null
                ? UpdaterFilenamePrefix + version + UpdaterFilenameDefaultSuffix
                : UpdaterFilenamePrefix + version + "." + @extension;
        }

        /// <summary>
        /// Returns the unique filename for a package entry.
        /// </summary>
        /// <param name="package">The package metadata entry.</param>
        public static string GetUniqueFileName(this Online.DataModels.Package package)
            => GetFilename(package.Name, package.Version);

        /// <summary>Registry key for the updater version state.</summary>
        public static readonly string UPDATER_VERSION_REGISTRY_KEY = @"Software\UiPath\Connected\";
        
    }
}
