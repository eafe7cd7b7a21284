/*
 * Declares storage and lookup of platforms by version, their installer and updater manifest pair,
 * and the current and target version pointers.
 */
namespace UiPath.Connected.Updater.Core.Platform;

public interface IPlatformRepository
{
    IPlatform GetCurrentPlatform();
    void SavePlatformFiles(string platformVersion,string installerManifest, string updaterManifest);
    (string InstallerManifest, string UpdaterManifest)? GetPlatformFiles(string platformVersion);
    IPlatform GetPlatform(string platformVersion);
    void SetCurrentPlatformVersion(string platformVersion);
    string GetCurrentPlatformVersion();

    /// <summary>
    /// Builds a platform directly from the two manifest strings.
    /// </summary>
    IPlatform Create(string installerManifest, string updaterManifest);
    string GetInstallerManifestPath(string platformVersion);
    IPlatform GetTargetPlatform();
    void SetTargetPlatformVersion(string platformVersion);
}
