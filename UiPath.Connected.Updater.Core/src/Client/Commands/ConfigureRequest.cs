/*
 * Command request for the "configure" verb. It carries an optional configuration file path,
 * channel name, channel list URL and auto-update-disabled value, each filled from its own value
 * option.
 */
using System;
using System.Collections.Generic;

namespace UiPath.Connected.Updater.Client.Commands;

public class ConfigureRequest : CommandRequest
{
    /// <summary>
    /// Options that are not given leave these properties as empty strings rather than null.
    /// </summary>
    public string ConfigPath { get; private set; } = string.Empty;

    public string ChannelName { get; private set; } = string.Empty;

    public string ChannelList { get; private set; } = string.Empty;

    /// <summary>
    /// Kept as the raw string and not parsed here. It is null when the option is absent, which
    /// tells "not given" apart from an explicit true or false.
    /// </summary>
    public string? AutoUpdateDisabled { get; private set; }

    public ConfigureRequest()
    {
        Wait = true;
    }

    protected override string LongCommand => "configure";

    protected override string ShortCommand => "c";

    public override string GetHelpText() => $"{FormatHelp("Configures the updater service")}\n" +
                                   $"Parameters: \n" +
                                   $"-configuration <config_file> The configuration file\n" +
                                   $"-channel <channel_name> The name of the update channel\n" +
                                   $"-channelList <channel_list_url> The url used to download the channel list\n" +
                                   $"-autoUpdateDisabled <true|false> Whether auto-update starts disabled";

    protected override List<(string, Delegate)> GetFillOptions()
    {
        // Each Action<string> stores the option's value as given, with no validation.
        return new List<(string, Delegate)>
        {
            ("-configuration", new Action<string>(val => ConfigPath = val)),
            ("-channel", new Action<string>(val => ChannelName = val)),
            ("-channelList", new Action<string>(val => ChannelList = val)),
            ("-autoUpdateDisabled", new Action<string>(val => AutoUpdateDisabled = val))
        };
    }
}
