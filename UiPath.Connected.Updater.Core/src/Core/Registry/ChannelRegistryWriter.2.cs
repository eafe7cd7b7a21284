/*
 * Reports a channel write that cannot be done here without touching any storage. A blank channel
 * name is ignored, and any other name produces a trace warning that names the hive and the key
 * path built from the constants.
 */
using System.Diagnostics;
using UiPath.Connected.Updater.Core.ApplicationConstants;

namespace UiPath.Connected.Updater.Core.Registry;

internal class ChannelRegistryWriter : IChannelRegistryWriter
{
    private const string ConnectedRegistryPath = @"SOFTWARE\UiPath\Connected";
    private const string ChannelValueName = "Channel";

    private readonly ICoreHostConstants _coreHostConstants;

    public ChannelRegistryWriter(ICoreHostConstants coreHostConstants)
    {
        _coreHostConstants = coreHostConstants;
    }

    public void WriteChannel(string channelName)
    {
        if (string.IsNullOrWhiteSpace(channelName))
        {
            return;
        }

        // Service hosts report LocalMachine; every other host type reports CurrentUser.
        var branch = _coreHostConstants.HostType == CoreHostType.Service ? "LocalMachine" : "CurrentUser";
        Trace.TraceWarning($@"Failed to write channel '{channelName}' to {branch}\{ConnectedRegistryPath}\{ChannelValueName}: registry is not supported on this platform.");
    }
}
