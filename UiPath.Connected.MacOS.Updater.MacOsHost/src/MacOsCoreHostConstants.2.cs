using System;
using System.IO;
using UiPath.Connected.Updater.Core.ApplicationConstants;

namespace UiPath.Connected.MacOS.Updater.MacOsHost
{
    /// <summary>Resolves all on-disk locations and host parameters for the macOS daemon.</summary>
    public sealed class MacOsCoreHostConstants : ICoreHostConstants
    {
        // The updater's own version is read from this marker file in the application directory.
        internal const string VersionMarkerFileName = "updater.version";

        private readonly bool _perUser;
        private readonly string? _versionMarkerDirectory;

        /// <param name="perUser">
        /// true (default) = per-user installation under the logged-in user's home;
        /// false = system-wide under /Library.
        /// </param>
        /// <param name="versionMarkerDirectory">
        /// Which directory to read <c>updater.version</c> from. Defaults to the
        /// process's application base directory.
        /// </param>
        public MacOsCoreHostConstants(bool perUser = true, string? versionMarkerDirectory = null)
        {
            _perUser = perUser;
            // A null directory means the marker is looked up next to the running binaries, so
            // tests can point it elsewhere.
            _versionMarkerDirectory = versionMarkerDirectory ?? AppContext.BaseDirectory;
        }

        public string LogFileName => "UiPath.Connected.Updater.MacOsHost.log";

        public CoreHostType HostType => _perUser ? CoreHostType.macOsPerUser : CoreHostType.macOsPerMachine;

        /// <summary>Application data root: ~/Library/Application Support per user,
        /// /Library/Application Support per machine. The per-user path is built from the user
        /// profile directory.</summary>
        public string ApplicationDataFolder => _perUser
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support")
            : Path.Combine("/Library", "Application Support");

        /// <summary>
        /// The updater's own version. First tries the <c>updater.version</c> marker; if that's
        /// missing or empty, falls back to the version in the installed package receipt.
        /// Returns empty when neither source is available.
        /// </summary>
        public string GetUpdaterVersion()
        {
            var markerVersion = TryReadVersionMarker();
            // An empty or whitespace-only marker counts as missing, because the text is trimmed
            // before this check, so the package receipt is consulted instead.
            return string.IsNullOrEmpty(markerVersion)
                ? MacOsPkgReceipt.ReadInstalledVersion(_perUser, MacOsPkgReceipt.UpdaterPkgIdentifier)
                : markerVersion;
        }

        private string? TryReadVersionMarker()
        {
            try
            {
                // The directory is never null here, because the constructor replaces null with the
                // application base directory.
                var path = Path.Combine(_versionMarkerDirectory!, VersionMarkerFileName);
                return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The default delay is one day.
        /// </summary>
        public TimeSpan DefaultDelay =>  TimeSpan.FromDays(1);
    }
}
