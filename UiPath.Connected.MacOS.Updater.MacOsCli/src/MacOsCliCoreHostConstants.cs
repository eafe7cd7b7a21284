using System.Linq;
using System.Runtime.InteropServices;
using UiPath.Connected.Updater.Core.ApplicationConstants;

namespace UiPath.Connected.MacOS.Updater.MacOsCli;

/// <summary>
/// Host constants for the macOS <c>updater-cli</c>: the log file name, the
/// application data folder (machine-wide when running as root, otherwise under
/// the user's Library) and the updater version marker.
/// </summary>
public sealed class MacOsCliCoreHostConstants : ICoreHostConstants
{
    /// <summary>
    /// Both arguments can be injected so the root check and the marker location need no real
    /// process state.
    /// </summary>
    public MacOsCliCoreHostConstants(bool? isRoot = null, string? versionMarkerDirectory = null)
    {
        // Without an explicit directory the version marker is read from
        // AppContext.BaseDirectory.
        _isRoot = isRoot ?? IsRoot();
        _versionMarkerDirectory = versionMarkerDirectory ?? AppContext.BaseDirectory;
    }

    private const string VersionMarkerFileName = "updater.version";

    private readonly bool _isRoot;
    private readonly string _versionMarkerDirectory;

    [DllImport("libc")]
    private static extern uint geteuid();

    /// <summary>
    /// An effective user id of zero means root.
    /// </summary>
    private static bool IsRoot() => geteuid() == 0;

    public string LogFileName => "UiPath.Connected.Updater.MacOsCli.log";

    public CoreHostType HostType => CoreHostType.Unknown;

    /// <summary>
    /// Base folder for application data: <c>/Library/Application Support</c>
    /// when running as root, otherwise <c>~/Library/Application Support</c>.
    /// </summary>
    public string ApplicationDataFolder
    {
        get
        {
            if (_isRoot)
            {
                // Machine-wide data location, used only when the process runs as root.
                return Path.Combine("/Library", "Application Support");
            }

            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library",
                "Application Support");
        }
    }

    /// <summary>
    /// Reads the updater version marker from the marker directory. A missing,
    /// empty or unreadable marker returns null.
    /// </summary>
    public string? GetUpdaterVersion()
    {
        try
        {
            string markerPath = Path.Combine(_versionMarkerDirectory, VersionMarkerFileName);
            if (!File.Exists(markerPath))
            {
                return null;
            }

            string raw = File.ReadAllText(markerPath).Trim();
            // A marker containing only whitespace counts as missing.
            return raw.Length > 0 ? raw : null;
        }
        catch (Exception)
        {
            // Why: a filesystem error reading our own marker file just means
            // "we don't know", which is the same signal a missing marker gives.
            return null;
        }
    }

    /// <summary>
    /// One day.
    /// </summary>
    public TimeSpan DefaultDelay => TimeSpan.FromDays(1);
}
