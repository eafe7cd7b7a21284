/*
 * Declares writing a channel name to the registry.
 */
using UiPath.Connected.Updater.Shared.Online;
namespace UiPath.Connected.Updater.Core.Registry;

public interface IChannelRegistryWriter
{
    void WriteChannel(string channelName);
}
