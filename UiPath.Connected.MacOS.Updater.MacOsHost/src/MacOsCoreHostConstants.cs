using System;
using System.IO;
using UiPath.Connected.Updater.Core.ApplicationConstants;
using UiPath.Connected.Updater.Client;
using UiPath.Connected.Updater.Client.Telemetry;

namespace UiPath.Connected.MacOS.Updater.MacOsHost;

/// <summary>
/// macOS-augmented host identity + constants. Per-user when <c>--perUser</c> is on the command line:
/// application data lives under <c>~/Library/Application Support</c> (no root needed);
/// otherwise macOS conventions (<c>/Library/Application Support</c>).
/// </summary>
public sealed class MacOsCoreHostConstants : ICoreHostConstants, IHostIdentity
{
    /// <summary>
    /// Marker file in the updater directory holding the installed updater version. It is read on
    /// every call, so a version change is picked up without restarting the host.
    /// </summary>
    internal const string VersionMarkerFileName = "updater.version";

    private readonly bool _perUser;

    // Directory holding the version marker; injectable so tests do not need a real install directory.
    private readonly string _versionMarkerDirectory;

    /// <summary>
    /// perUser defaults to true, so a caller that omits it gets the per-user folders and the
    /// Classic host type.
    /// </summary>
    public MacOsCoreHostConstants(bool perUser = true, string? versionMarkerDirectory = null)
    {
        _perUser = perUser;
        _versionMarkerDirectory = versionMarkerDirectory ?? AppContext.BaseDirectory;
    }

    public string LogFileName => "UiPath.Connected.Updater.MacOsHost.log";
    /// <summary>
    /// Classic marks per-user and Zeus marks machine-wide. MacOsInstallTreeProbe turns the host
    /// type back into the perUser flag by comparing it with Classic, so the two must stay paired.
    /// </summary>
    public CoreHostType HostType => _perUser ? CoreHostType.Classic : CoreHostType.Zeus;

    public string ApplicationDataFolder
    {
        get
        {
            if (!_perUser)
            {
                // Machine-wide mode: writable only for root.
                return Path.Combine("/Library", "Application Support");
            }
            // Per-user Application Support (no root needed).
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support");
        }
    }

    public string GetUpdaterVersion()
    {
        var marker = TryReadVersionMarker();
        // The marker is trimmed before this check, so a whitespace-only file also falls back to
        // the receipt.
        if (string.IsNullOrEmpty(marker))
        {
            // No marker: fall back to the pkg receipt.
            return MacOsPkgReceipt.ReadInstalledVersion(_perUser, MacOsPkgReceipt.UpdaterPkgIdentifier);
        }
        // The null-forgiving operator holds because IsNullOrEmpty has already ruled out null.
        return marker!;
    }

    /// <summary>
    /// Reads <c>updater.version</c> from the updater directory and returns the trimmed version, or
    /// null when the file is absent or cannot be read.
    /// </summary>
    private string? TryReadVersionMarker()
    {
        try
        {
            var path = Path.Combine(_versionMarkerDirectory, VersionMarkerFileName);
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }
        catch
        {
            // A marker read failure must not crash the updater; fall back to the pkg receipt.
            return null;
        }
    }

    public bool UnknownUpdaterVersionIsFatal => true;

    public TimeSpan DefaultDelay => TimeSpan.FromDays(1);
}
