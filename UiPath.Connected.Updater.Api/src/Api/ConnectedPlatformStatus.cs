/*
 * Tells whether the connected platform is in use and, if so, in which scope.
 */
namespace UiPath.Connected.Updater.Api;

public enum ConnectedPlatformStatus
{
    NotUsingConnectedPlatform,
    UsingConnectedPerMachine,
    UsingConnectedPerUser
}
