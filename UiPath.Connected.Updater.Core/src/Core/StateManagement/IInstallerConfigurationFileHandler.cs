/*
 * Declares resolving an installer configuration file path from an initial path.
 */
namespace UiPath.Connected.Updater.Core.StateManagement;

public interface IInstallerConfigurationFileHandler
{
    string GetInstallerConfigurationFile(string initialPath);
}
