/*
 * Applies a new updater configuration built from command-line options: a channel, an installer
 * configuration file path and a channel-list URL. The effective channel is the group-policy
 * channel if one is set, otherwise the -channel value. A non-blank effective channel must be
 * checked against the downloaded channel list, so -channelList is required with it. The resulting
 * Configuration is handed to the configuration provider, and its text is returned with Success.
 * The command is both waiting and exclusive, so the listener blocks the caller until it finishes
 * and rejects it while another exclusive command holds the slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UiPath.Connected.Updater.Core.StateManagement;
using UiPath.Connected.Updater.Shared.GroupPolicy;
using UiPath.Connected.Updater.Shared.Online;
using UiPath.Connected.Updater.Shared.Online.DataModels;
using UiPath.Updater.Core.Microsoft;

namespace UiPath.Connected.Updater.Core.Command;

internal class ConfigureCommand : BaseCommand, ICommand
{
    public string ConfigPath { get; private set; } = string.Empty;

    public string ChannelName { get; private set; } = string.Empty;

    public string ChannelList { get; private set; } = string.Empty;

    public bool IsValid => true;

    protected override string LongCommand => "configure";

    protected override string ShortCommand => "c";

    protected override async Task<CommandResult> ExecuteInternal(IServiceProvider serviceProvider)
    {
        var installerConfigProvider = serviceProvider.GetService<IInstallerConfigurationFileHandler>();
        var groupPolicyService = serviceProvider.GetService<IGroupPolicyService>();

        // A non-empty GPO channel overrides the -channel CLI argument.
        var effectiveChannel = ChannelName;
        var gpoChannel = groupPolicyService.GetChannel();
        if (!string.IsNullOrWhiteSpace(gpoChannel))
        {
            System.Diagnostics.Trace.WriteLine($"GPO policy override applied for Channel: {gpoChannel}");
            effectiveChannel = gpoChannel;
        }

        // Validation happens only when some channel was chosen. With no channel from either
        // source, the configuration is saved with an empty channel and no list check. For example,
        // -channel Beta without -channelList fails here before anything is saved.
        if (!string.IsNullOrWhiteSpace(effectiveChannel))
        {
            if (string.IsNullOrWhiteSpace(ChannelList))
            {
                return new CommandResult(
                    "Cannot validate channel name without -channelList. Supply -channelList <url> alongside -channel.",
                    (int)Shared.ExitCodes.Fail);
            }

            var validationResult = await ValidateChannelAsync(serviceProvider, effectiveChannel, ChannelList).ConfigureAwait(false);
            // A non-null result is a failure to report. Null means the channel was found or could
            // not be checked, and saving goes ahead.
            if (validationResult != null)
            {
                return validationResult;
            }
        }

        // The installer configuration file is resolved from ConfigPath through the file handler.
        // The handler receives an empty string when -configuration was not given.
        var configuration = new Configuration(effectiveChannel, installerConfigProvider.GetInstallerConfigurationFile(ConfigPath), ChannelList);
        var configProvider = serviceProvider.GetService<IConfigurationProvider>();
        configProvider.SetConfiguration(configuration);

        return new CommandResult(configuration.ToString(), (int)Shared.ExitCodes.Success);
    }

    /// <summary>
    /// Downloads the channel list from <paramref name="channelsListUrl"/> and checks that
    /// <paramref name="channelName"/> is present. Returns <c>null</c> when the channel is
    /// found; returns a failure <see cref="CommandResult"/> when the list is reachable but
    /// the name is wrong; returns <c>null</c> on any network/decode error so the caller
    /// falls through to saving (fail-open).
    /// </summary>
    internal static async Task<CommandResult?> ValidateChannelAsync(
        IServiceProvider serviceProvider,
        string channelName,
        string channelsListUrl)
    {
        ChannelJson? list;
        try
        {
            list = await serviceProvider.GetService<IChannelsListCache>()
                .GetAsync(channelsListUrl)
                .ConfigureAwait(false);
        }
        catch (System.Exception e)
        {
            System.Diagnostics.Trace.TraceWarning(
                $"ConfigureCommand: could not fetch channels list from '{channelsListUrl}' to validate channel '{channelName}': {e.Message}. Proceeding without validation.");
            return null;
        }

        if (list?.Channels == null)
        {
            System.Diagnostics.Trace.TraceWarning(
                $"ConfigureCommand: channels list at '{channelsListUrl}' returned no data; cannot validate channel '{channelName}'. Proceeding without validation.");
            return null;
        }

        // Names are compared with ordinal ==, so "beta" does not match a listed "Beta".
        if (list.Channels.Any(c => c.Name == channelName))
        {
            return null;
        }

        // Blank names are left out of the list shown to the user. For example, the names Stable,
        // "" and Beta produce "Stable, Beta".
        var available = string.Join(", ", list.Channels.Select(c => c.Name).Where(n => !string.IsNullOrWhiteSpace(n)));
        return new CommandResult(
            $"Channel '{channelName}' was not found in the channel list. Available channels: {available} (channel names are case-sensitive).",
            (int)Shared.ExitCodes.Fail);
    }

    public string GetHelpText() => $"{FormatHelp("Configures the updater service")}\n" +
                                   $"Parameters: \n" +
                                   $"-configuration <config_file> The configuration file\n" +
                                   $"-channel <channel_name> The name of the update channel\n" +
                                   $"-channelList <channel_list_url> The url used to download the channel list";

    /// <summary>
    /// Each option token maps to a setter that stores the option's string value in the matching
    /// property. Options that are not given leave their properties empty.
    /// </summary>
    protected override List<(string optionToken, Delegate action)> GetFillOptions()
    {
        var result = new List<(string optionToken, Delegate action)>();

        result.Add((optionToken: "-configuration", action: (string val) =>
        {
            ConfigPath = val;
        }));

        result.Add((optionToken: "-channel", action: (string val) =>
        {
            ChannelName = val;
        }));

        result.Add((optionToken: "-channelList", action: (string val) =>
        {
            ChannelList = val;
        }));

        return result;
    }

    /// <summary>
    /// Because the command waits, the listener blocks until validation and saving finish, then
    /// returns the result text to the caller.
    /// </summary>
    public override bool Wait => true;

    public override bool IsExclusive => true;
}
