namespace UiPath.Connected.Updater.Core.Installation;

public interface IInstallerBundleRegistration
{
    void HideVersionFolder(string versionDir);

    void UnregisterVersion(string versionDir);

    // Removes the per-machine bundle ARP entry.
    void UnregisterBundle(string bundlePath);
}
