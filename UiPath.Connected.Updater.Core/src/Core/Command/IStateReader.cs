/*
 * Declares read-only queries over updater state. Each returns a QueryFieldResult except the
 * platform status payload, and only the channels-list read is asynchronous.
 */
using UiPath.Connected.Updater.Shared;
namespace UiPath.Connected.Updater.Core.Command;

internal interface IStateReader
{
    QueryFieldResult ReadCurrentChannel();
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
