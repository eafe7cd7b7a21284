/*
 * Declares reads of individual state fields as QueryFieldResult values, plus the platform status
 * payload.
 */
using UiPath.Connected.Updater.Shared;

namespace UiPath.Connected.Updater.Core.Command;

internal interface IStateReader
{
    QueryFieldResult ReadCurrentChannel();
    /// <summary>
    /// Only the channel list read is asynchronous.
    /// </summary>
    Task<QueryFieldResult> ReadChannels();
    QueryFieldResult ReadChannelsUri();
    QueryFieldResult ReadUpdateReadyOrRunning();
    QueryFieldResult ReadAutoUpdateDisabled();
    QueryFieldResult ReadFirstInstallPending();
    QueryFieldResult ReadEngineBusy();
    QueryFieldResult ReadChannelChangeAllowed();
    QueryFieldResult ReadMaxAllowedVersion();
    PlatformStatusPayload ReadPlatformStatus();
}
