namespace UiPath.Connected.MacOS.Updater.Shared;

public sealed partial class LaunchServicesInstallerBundleRegistration
{
    /// <summary>
    /// Removes one bundle from the Launch Services database; a failure throws and the caller logs it.
    /// </summary>
    private static void RunLsregister(string bundle) => ProcessRunner.Run(Lsregister, ["-u", bundle], Timeout);
}
