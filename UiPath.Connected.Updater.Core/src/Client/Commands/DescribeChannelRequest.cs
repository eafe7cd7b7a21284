/*
 * Command request that asks for one channel of a channel list, named by the channel name and the
 * list's URL.
 */
using System;
using System.Collections.Generic;
using UiPath.Connected.Updater.Shared;

namespace UiPath.Connected.Updater.Client.Commands;

public class DescribeChannelRequest : CommandRequest
{
    public string ChannelName { get; private set; } = string.Empty;

    public string ChannelsUrl { get; private set; } = string.Empty;

    public DescribeChannelRequest()
    {
        Wait = true;
    }

    protected override string LongCommand => UpdaterConstants.DescribeChannelVerbLong;

    protected override string ShortCommand => UpdaterConstants.DescribeChannelVerbShort;

    /// <summary>
    /// Both values are required: a channel or channels URL that is missing, empty or
    /// whitespace-only makes the request invalid.
    /// </summary>
    public override bool IsValid => !string.IsNullOrWhiteSpace(ChannelName) && !string.IsNullOrWhiteSpace(ChannelsUrl);

    public override string GetHelpText() => FormatHelp("Describes a channel of a channel list as JSON") + "\n" +
               "Parameters:\n" +
               "-channel <channel_name> The name of the channel\n" +
               "-channelsUrl <channels_url> The channel list to read it from";

    protected override List<(string, Delegate)> GetFillOptions()
    {
        return new List<(string, Delegate)>
        {
            ("-channel", new Action<string>(val => ChannelName = val)),
            (UpdaterConstants.ChannelsUrlOption, new Action<string>(val => ChannelsUrl = val))
        };
    }
}
