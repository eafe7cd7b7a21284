/*
 * Declares storage of platform manifests keyed by platform version, with separate current and
 * target version pointers. GetPlatformFiles returns a nullable tuple, and GetPlatform,
 * GetCurrentPlatform and GetTargetPlatform may return null, so callers must handle unknown
 * versions. Create builds a platform directly from two manifests without a version lookup.
 */
namespace UiPath.Connected.Updater.Core.Platform;

public interface IPlatformRepository
{
    IPlatform? GetCurrentPlatform();
    void SavePlatformFiles(string platformVersion, string installerManifest, string updaterManifest);
    (string installerManifest, string updaterManifest)? GetPlatformFiles(string platformVersion);
    IPlatform? GetPlatform(string platformVersion);
    void SetCurrentPlatformVersion(string platformVersion);
    string GetCurrentPlatformVersion();
    IPlatform Create(string installerManifest, string updaterManifest);
    string GetInstallerManifestPath(string platformVersion);
    IPlatform? GetTargetPlatform();
    void SetTargetPlatformVersion(string platformVersion);
}
