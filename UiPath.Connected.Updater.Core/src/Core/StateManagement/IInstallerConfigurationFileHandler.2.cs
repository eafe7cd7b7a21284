/*
 * Declares resolving the installer configuration file from an optional initial path.
 */
using UiPath.Connected.Package.Api.JsonSigning;
using UiPath.Connected.Updater.Core.Command;
using UiPath.Connected.Updater.Shared;

namespace UiPath.Connected.Updater.Core.StateManagement;

public interface IInstallerConfigurationFileHandler
{
    string GetInstallerConfigurationFile(string? initialPath);
}
