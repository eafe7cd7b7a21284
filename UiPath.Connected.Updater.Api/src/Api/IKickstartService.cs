namespace UiPath.Connected.Updater.Api;

/// <summary>
/// Starts the connected user host for a given platform status and reports the result.
/// </summary>
public interface IKickstartService
{
    KickstartResult KickstartConnectedUserHost(ConnectedPlatformStatus platformStatus);
}
