/*
 * Command request that sets the current update channel. It takes an optional channel list URL,
 * which per the help text the name is checked against.
 */
using System;
using System.Collections.Generic;
using UiPath.Connected.Updater.Shared;

namespace UiPath.Connected.Updater.Client.Commands;

public class SetChannelRequest : CommandRequest
{
    /// <summary>
    /// Defaults to empty. Unlike DescribeChannelRequest, this class adds no IsValid check, so a
    /// missing -channel is not rejected here.
    /// </summary>
    public string ChannelName { get; private set; } = string.Empty;

    /// <summary>
    /// Null when the option is absent, unlike ChannelName's empty-string default.
    /// </summary>
    public string? ChannelsUrl { get; private set; }

    public SetChannelRequest()
    {
        Wait = true;
    }

    protected override string LongCommand => UpdaterConstants.SetChannelVerbLong;

    protected override string ShortCommand => UpdaterConstants.SetChannelVerbShort;

    public override bool IsSilentTelemetryCommand => true;

    public override string GetHelpText() => FormatHelp("Sets the current update channel name") + "\n" +
               "Parameters:\n" +
               "-channel <channel_name> The name of the update channel\n" +
               "-channelsUrl <channels_url> The channel list the name is checked against and committed with";

    protected override List<(string, Delegate)> GetFillOptions()
    {
        return new List<(string, Delegate)>
        {
            ("-channel", new Action<string>(val => ChannelName = val)),
            (UpdaterConstants.ChannelsUrlOption, new Action<string>(val => ChannelsUrl = val))
        };
    }
}
