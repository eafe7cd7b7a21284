/*
 * Kickstart outcomes: the platform is not in use, or a per-scope start succeeded or failed.
 */
namespace UiPath.Connected.Updater.Api;

public enum KickstartResult
{
    NotUsingConnectedPlatform,
    UsingConnectedPerMachine,
    KickstartedConnectedPerUser,
    FailedToKickstartConnectedPerUser,
    KickstartedConnectedPerMachine,
    FailedToKickstartConnectedPerMachine
}
