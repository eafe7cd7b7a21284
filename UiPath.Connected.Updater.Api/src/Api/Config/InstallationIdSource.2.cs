/*
 * Records which store produced the installation id; the default, zero, is NotResolved.
 */
namespace UiPath.Connected.Updater.Api.Config;

public enum InstallationIdSource
{
    NotResolved = 0,
    StableFile = 1,
    CurrentHostnameLegacy = 2,
    OtherHostnameLegacy = 3,
    None = 4
}
