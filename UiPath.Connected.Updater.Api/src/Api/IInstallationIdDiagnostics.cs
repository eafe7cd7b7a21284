/*
 * Exposes where the installation id came from and whether its stores disagreed.
 */
using UiPath.Connected.Updater.Api.Config;

namespace UiPath.Connected.Updater.Api;

public interface IInstallationIdDiagnostics
{
    InstallationIdSource GetInstallationIdSource();

    bool HasInstallationIdConflict();
}
