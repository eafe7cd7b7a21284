
/*
 * Carries six read-only presence flags for parts of an install tree, set once through the
 * constructor; NoInstallTreeProbe is a probe that never produces a report.
 */
namespace UiPath.Connected.Updater.Core.Engine;

public sealed class InstallTreeReport
{
    public InstallTreeReport(
        bool updaterDirPresent,
        bool executablePresent,
        bool versionMarkerPresent,
        bool receiptPresent,
        bool platformRootPresent,
        bool launchdPlistPresent)
    {
        UpdaterDirPresent = updaterDirPresent;
        ExecutablePresent = executablePresent;
        VersionMarkerPresent = versionMarkerPresent;
        ReceiptPresent = receiptPresent;
        PlatformRootPresent = platformRootPresent;
        LaunchdPlistPresent = launchdPlistPresent;
    }

    public bool UpdaterDirPresent { get; }
    public bool ExecutablePresent { get; }
    public bool VersionMarkerPresent { get; }
    public bool ReceiptPresent { get; }
    public bool PlatformRootPresent { get; }
    public bool LaunchdPlistPresent { get; }
}

internal sealed class NoInstallTreeProbe : IInstallTreeProbe
{
    /// <summary>
    /// Returns null on every call, whatever is on disk.
    /// </summary>
    public InstallTreeReport? FindMissingTree() => null;
}
