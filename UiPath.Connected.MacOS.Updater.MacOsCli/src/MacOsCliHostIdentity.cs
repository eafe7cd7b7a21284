using System;
using System.IO;
using UiPath.Connected.Updater.Client;

namespace UiPath.Connected.MacOS.Updater.MacOsCli
{
    /// <summary>
    /// macOS host identity for the CLI process: its own log file and the reported updater version.
    /// </summary>
    public sealed class MacOsCliHostIdentity : IHostIdentity
    {
        private const string VersionMarkerFileName = "updater.version";

        private readonly string _versionMarkerDirectory;

        public MacOsCliHostIdentity(string versionMarkerDirectory = null)
        {
            // Defaults to the folder the CLI runs from, so the marker is read beside the binaries.
            _versionMarkerDirectory = versionMarkerDirectory ?? AppContext.BaseDirectory;
        }

        /// <summary>The CLI's own log file name.</summary>
        public string LogFileName => "UiPath.Connected.Updater.MacOsCli.log";

        public CoreHostType HostType => CoreHostType.NotDefined;

        public string GetUpdaterVersion()
        {
            try
            {
                string path = Path.Combine(_versionMarkerDirectory, VersionMarkerFileName);
                // A missing, blank or unreadable marker all yield null. Reporting the version is
                // best-effort and never fails the CLI.
                if (!File.Exists(path)) return null;
                string version = File.ReadAllText(path).Trim();
                // Trim drops a trailing newline, so a file holding "1.2.3" and a line break
                // reports "1.2.3".
                return version.Length == 0 ? null : version;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
