/*
 * Builds the command-line argument strings passed to setup and updater processes for install,
 * uninstall, updater self-upgrade and upgrade operations. Each builder class builds on the one it
 * inherits from. V1 produces the core flags. V2 appends W3C trace context when an Activity is
 * current. V3 additionally appends a UTC forced-upgrade date to upgrade commands. Required paths
 * throw ArgumentNullException when null or empty, while optional values and flags are simply left
 * out.
 */
using System.Diagnostics;
using System.Globalization;
using UiPath.Connected.Updater.Shared.Extensions;
namespace UiPath.Connected.Updater.Core.Communication;

// Targeted at the 22.10 version of setup and the 22.10-lts v1-v2 version of the custom sdk (former UnattendedAppRunner)
internal class SetupArgsBuilderV1 : ISetupArgsBuilder
{
    #region Setup overloads

    /// <summary>
    /// Flags are concatenated in a fixed order, and the arguments are evaluated left to right, so
    /// the first missing required value throws before later ones are checked. Example: folder C:\P,
    /// Interactive false, PerUser true, with no configuration or session, gives install
    /// --platformInstallFolder "C:\P" --downloadRoot "…" --manifest "…" --silent --perUser.
    /// </summary>
    public virtual string InstallCommand(InstallCommandParameters parameters)
    {
        return string.Concat(
            "install",

            string.IsNullOrEmpty(parameters.PlatformConfigurationFile) ? string.Empty :
                $" --configuration \"{parameters.PlatformConfigurationFile}\"",


            !string.IsNullOrEmpty(parameters.PlatformInstallFolder) ? $" --platformInstallFolder \"{parameters.PlatformInstallFolder}\"" :
                throw new ArgumentNullException(nameof(parameters.PlatformInstallFolder)),

            !string.IsNullOrEmpty(parameters.DownloadRoot) ? $" --downloadRoot \"{parameters.DownloadRoot.TrimTrailSlash()}\"" :
                throw new ArgumentNullException(nameof(parameters.DownloadRoot)),

            !string.IsNullOrEmpty(parameters.InstallerManifestPath) ? $" --manifest \"{parameters.InstallerManifestPath}\"" :
                throw new ArgumentNullException(nameof(parameters.InstallerManifestPath)),

            string.IsNullOrEmpty(parameters.SessionId) ? string.Empty : $" --sessionId \"{parameters.SessionId}\"",

            !parameters.Interactive ? " --silent" : string.Empty,
            !parameters.PerUser ? string.Empty : " --perUser");
    }

    /// <summary>
    /// Has the same shape as the install command but without a configuration flag, and the same
    /// three values are required.
    /// </summary>
    public virtual string UninstallCommand(UninstallCommandParameters parameters)
    {
        return string.Concat(
            "uninstall",

            !string.IsNullOrEmpty(parameters.PlatformInstallFolder) ? $" --platformInstallFolder \"{parameters.PlatformInstallFolder}\"" :
                throw new ArgumentNullException(nameof(parameters.PlatformInstallFolder)),

            !string.IsNullOrEmpty(parameters.DownloadRoot) ? $" --downloadRoot \"{parameters.DownloadRoot.TrimTrailSlash()}\"" :
                throw new ArgumentNullException(nameof(parameters.DownloadRoot)),

            !string.IsNullOrEmpty(parameters.InstallerManifestPath) ? $" --manifest \"{parameters.InstallerManifestPath}\"" :
                throw new ArgumentNullException(nameof(parameters.InstallerManifestPath)),

            string.IsNullOrEmpty(parameters.SessionId) ? string.Empty : $" --sessionId \"{parameters.SessionId}\"",

            !parameters.Interactive ? " --silent" : string.Empty,
            !parameters.PerUser ? string.Empty : " --perUser");
    }

    #endregion

    #region Upgrader overloads

    /// <summary>
    /// Nothing here is required, so this can yield a bare upgrade-updater with no flags. The
    /// session id is sent as --callerId rather than --sessionId.
    /// </summary>
    public virtual string UpdateUpdaterCommand(UpdateUpdaterCommandParameters parameters)
    {
        return "upgrade-updater" +
            // Passing the setup path, instead of hoping it's in the standard location...
            (string.IsNullOrEmpty(parameters.UpdaterSetupPath) ? string.Empty : $" --updater-path \"{parameters.UpdaterSetupPath}\"") +
            (string.IsNullOrEmpty(parameters.PlatformConfigurationFile) ? string.Empty : $" --configuration \"{parameters.PlatformConfigurationFile}\"") +
            (!parameters.PerUser ? string.Empty : " --perUser") +
            (parameters.FirstInstall ? " --upgradeForFirstInstall" : string.Empty) +
            (string.IsNullOrEmpty(parameters.SessionId) ? string.Empty : $" --callerId \"{parameters.SessionId}\"");
    }

    /// <summary>
    /// Silence comes from the Silent flag rather than Interactive, and no session id is passed. The
    /// previous manifest and installer paths are required alongside the usual three, and --perUser
    /// sits between the manifest and current-manifest flags.
    /// </summary>
    public virtual string UpgradeCommand(UpgradeCommandParameters parameters)
    {
        return string.Concat(
            "upgrade",

            !string.IsNullOrEmpty(parameters.PlatformInstallFolder) ? $" --platformInstallFolder \"{parameters.PlatformInstallFolder}\"" :
                throw new ArgumentNullException(nameof(parameters.PlatformInstallFolder)),

            !string.IsNullOrEmpty(parameters.DownloadRoot) ? $" --downloadRoot \"{parameters.DownloadRoot.TrimTrailSlash()}\"" :
                throw new ArgumentNullException(nameof(parameters.DownloadRoot)),

            !string.IsNullOrEmpty(parameters.InstallerManifestPath) ? $" --manifest \"{parameters.InstallerManifestPath}\"" :
                throw new ArgumentNullException(nameof(parameters.InstallerManifestPath)),

            !parameters.PerUser ? string.Empty : " --perUser",

            !string.IsNullOrEmpty(parameters.PreviousInstallerManifest) ? $" --currentManifest \"{parameters.PreviousInstallerManifest}\"" :
                throw new ArgumentNullException(nameof(parameters.PreviousInstallerManifest)),

            !string.IsNullOrEmpty(parameters.PreviousInstallerPath) ? $" --currentInstaller \"{parameters.PreviousInstallerPath}\"" :
                throw new ArgumentNullException(nameof(parameters.PreviousInstallerPath)),

            parameters.CanPostponeUpgrade ? " --canPostponeUpgrade" : string.Empty,
            parameters.Silent ? " --silent" : string.Empty);
    }

    #endregion
}

// Targeted at the 22.10-lts rev2 of the custom sdk - raw argument string
internal class SetupArgsBuilderV2 : SetupArgsBuilderV1
{
    /// <summary>
    /// Returns an empty string when there is no current Activity or it uses the hierarchical id
    /// format, so V2 output then matches V1 exactly. Otherwise the W3C trace id and span id hex
    /// strings are appended without quotes.
    /// </summary>
    private static string GetTraceContextArguments()
    {
        var args = string.Empty;

        if (Activity.Current != null &&
            Activity.Current.IdFormat == ActivityIdFormat.W3C)
        {
            var traceContext = Activity.Current.Context;
            args = $" --traceId {traceContext.TraceId} --spanId {traceContext.SpanId}";
        }

        return args;
    }

    /// <summary>
    /// Each override appends the trace arguments at the very end, after every flag the base builder
    /// produced.
    /// </summary>
    public override string InstallCommand(InstallCommandParameters parameters)
        => base.InstallCommand(parameters) + GetTraceContextArguments();

    public override string UninstallCommand(UninstallCommandParameters parameters)
        => base.UninstallCommand(parameters) + GetTraceContextArguments();

    public override string UpdateUpdaterCommand(UpdateUpdaterCommandParameters parameters)
        => base.UpdateUpdaterCommand(parameters) + GetTraceContextArguments();

    public override string UpgradeCommand(UpgradeCommandParameters parameters)
        => base.UpgradeCommand(parameters) + GetTraceContextArguments();
}

// Targeted at the 23.10 version of setup
internal class SetupArgsBuilderV3 : SetupArgsBuilderV2
{
    public override string UpgradeCommand(UpgradeCommandParameters parameters)
    {
        var args = base.UpgradeCommand(parameters);
        // The date is converted to UTC first, so an Unspecified kind is treated as local time. It
        // is then formatted with the round-trip pattern, giving the shape
        // yyyy-MM-ddTHH:mm:ss.fffffffZ.
        var arrivals = parameters.NextForcedUpgradeDate.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

        // Because the V2 upgrade has already appended the trace arguments, this date becomes the
        // last flag in the string.
        return args + $" --nextForcedUpgradeDate \"{arrivals}\"";
    }
}
