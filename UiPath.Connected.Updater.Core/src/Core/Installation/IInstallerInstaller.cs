/*
 * Declares installing and uninstalling installer versions, checking whether a download is fully
 * staged, and looking up a version's path and executable name. Uninstall reports its outcome as a
 * bool.
 */
namespace UiPath.Connected.Updater.Core.Installation;

public interface IInstallerInstaller
{
    Task Install(string installerDownloadPath, string installerVersion);
    bool IsStagedComplete(string installerDownloadPath, string installerVersion);
    bool Uninstall(string installerVersion);
    void MigrateToNoindex(string installerVersion);
    string GetInstallerPathForVersion(string installerVersion);
    string GetInstallerExecutableNameForVersion(string installerVersion);
}
