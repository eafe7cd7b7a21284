/*
 * Declares installing, uninstalling and locating installer copies keyed by version, plus checking
 * whether a download was fully staged.
 */
using UiPath.Connected.Updater.Shared.Process;

namespace UiPath.Connected.Updater.Core.Installation;

public interface IInstallerInstaller
{
    Task Install(string installerDownloadPath, string installerVersion);
    bool IsStagedComplete(string installerDownloadPath, string installerVersion);
    bool Uninstall(string installerVersion);
    string GetInstallerPathForVersion(string installerVersion);
    string GetInstallerExecutableNameForVersion(string installerVersion);
}
