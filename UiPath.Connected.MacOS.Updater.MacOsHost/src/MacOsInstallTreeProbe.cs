/*
 * Checks whether the updater's install tree is still on disk. Only when the updater directory or
 * the running executable is gone does it build a report, which also records whether the version
 * marker, pkg receipt, product root and launchd plist exist. The public constructor derives every
 * path from the application and host constants and treats the Classic host type as per-user. The
 * internal constructor takes each input directly.
 */
using System;
using System.IO;
using UiPath.Connected.Updater.Core.ApplicationConstants;
using UiPath.Connected.Updater.Core.Engine;
using UiPath.Connected.Updater.Client;

namespace UiPath.Connected.MacOS.Updater.MacOsHost;

/// <summary>
/// Detects a missing installation tree on macOS and supplies the <see cref="InstallTreeReport"/> for it.
/// A report is produced only when the updater directory or the running executable is missing; the
/// receipt, platform directory and launchd plist checks are captured in the report.
/// </summary>
public sealed class MacOsInstallTreeProbe : IInstallTreeProbe
{
    private readonly string _updaterDir;
    private readonly string? _executablePath;
    private readonly string _platformRoot;
    /// <summary>
    /// Invoked only when a report is built, so the pkgutil query is skipped while the tree is
    /// intact.
    /// </summary>
    private readonly Func<bool> _receiptPresent;
    private readonly string _launchdPlistPath;

    public MacOsInstallTreeProbe(IApplicationConstants applicationConstants, ICoreHostConstants hostConstants)
        : this(
            updaterDir: applicationConstants.UpdaterInstallationDirectory,
            executablePath: Environment.ProcessPath,
            platformRoot: applicationConstants.ProductRoot,
            receiptPresent: () => MacOsPkgReceipt.ReadInstalledVersion(
                hostConstants.HostType == UiPath.Connected.Updater.Client.CoreHostType.Classic,
                MacOsPkgReceipt.UpdaterPkgIdentifier).Length > 0,
            launchdPlistPath: LaunchdPlistPath(hostConstants.HostType == UiPath.Connected.Updater.Client.CoreHostType.Classic))
    {
    }

    internal MacOsInstallTreeProbe(string updaterDir, string? executablePath, string platformRoot, Func<bool> receiptPresent, string launchdPlistPath)
    {
        _updaterDir = updaterDir;
        _executablePath = executablePath;
        _platformRoot = platformRoot;
        _receiptPresent = receiptPresent;
        _launchdPlistPath = launchdPlistPath;
    }

    /// <summary>
    /// Per-user looks under $HOME/Library/LaunchAgents, with / used when HOME is unset.
    /// Machine-wide uses /Library/LaunchDaemons.
    /// </summary>
    internal static string LaunchdPlistPath(bool perUser) => perUser
        ? Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "/", "Library", "LaunchAgents", "com.uipath.connected.updater.plist")
        : Path.Combine("/Library", "LaunchDaemons", "com.uipath.connected.updater.plist");

    public InstallTreeReport? FindMissingTree()
    {
        var updaterDirExists = Directory.Exists(_updaterDir);
        // A null process path counts as present, so only the directory check can then trigger a
        // report.
        var executableExists = _executablePath is null || File.Exists(_executablePath);
        if (updaterDirExists && executableExists)
            return null;
        return new InstallTreeReport(
            updaterDirExists,
            executableExists,
            File.Exists(Path.Combine(_updaterDir, "updater.version")),
            _receiptPresent(),
            Directory.Exists(_platformRoot),
            File.Exists(_launchdPlistPath));
    }
}
