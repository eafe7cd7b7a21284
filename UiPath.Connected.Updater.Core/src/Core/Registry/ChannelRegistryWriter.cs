/*
 * Handles requests to record the update channel name under the Connected registry key. Blank names
 * are ignored. For any other name it only emits a trace warning that names the hive, chosen from
 * the host type, and the full value path; nothing is written.
 */
using System.Diagnostics;
using UiPath.Connected.Updater.Client;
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

        var hiveName = _coreHostConstants.HostType == CoreHostType.CoreHostMachine ? "LocalMachine" : "CurrentUser";
        Trace.TraceWarning(
            $"Failed to write channel '{channelName}' to {hiveName}\\{ConnectedRegistryPath}\\{ChannelValueName}: registry is not supported on this platform.");
    }
}
