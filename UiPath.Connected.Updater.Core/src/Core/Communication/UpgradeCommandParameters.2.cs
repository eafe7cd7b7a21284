/*
 * Immutable positional record that groups the upgrade inputs, with two nullable "previous" strings
 * and a DateTime, which needs System; equality compares all values.
 */
using System;

namespace UiPath.Connected.Updater.Core.Communication
{
    public record UpgradeCommandParameters(
        string PlatformInstallFolder,
        string DownloadRoot,
        string InstallerManifestPath,
        bool PerUser,
        string? PreviousInstallerManifest,
        string? PreviousInstallerPath,
        bool CanPostponeUpgrade,
        DateTime NextForcedUpgradeDate
        )
    {
    }
}
