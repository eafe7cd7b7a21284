/*
 * Declares persisting a channel name through one write call.
 */
namespace UiPath.Connected.Updater.Core.Registry;

public interface IChannelRegistryWriter
{
    void WriteChannel(string channelName);
}
