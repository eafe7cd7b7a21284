/*
 * Validates and stores the updater's configuration from a configure request. A non-blank Group
 * Policy channel replaces the requested one. Any resulting channel must come with a channel list
 * URL and is checked against that list by ValidateChannelAsync, which rejects only a name missing
 * from a list it managed to fetch. The autoUpdateDisabled text is parsed and allowed only
 * alongside a channel and a list. Finally a Configuration built from these values and the
 * installer configuration file is persisted, and its text becomes the success result.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using UiPath.Connected.Updater.Client.Commands;
using UiPath.Connected.Updater.Core.StateManagement;
using UiPath.Connected.Updater.Shared;
using UiPath.Connected.Updater.Shared.GroupPolicy;
using UiPath.Connected.Updater.Shared.Online;
using UiPath.Connected.Updater.Shared.Online.DataModels;
using UiPath.Updater.Core.Microsoft;

namespace UiPath.Connected.Updater.Core.Command
{
    internal class ConfigureCommand : BaseCommand<ConfigureRequest>
    {
        public ConfigureCommand(ConfigureRequest request = null)
            : base(request)
        {
        }

        /// <summary>
        /// Exclusive, so the command listener rejects it while another exclusive command holds the
        /// gate.
        /// </summary>
        public override bool IsExclusive => true;

        protected override async Task<CommandResult> ExecuteInternal(IServiceProvider serviceProvider)
        {
            var installerConfigProvider = serviceProvider.GetService<IInstallerConfigurationFileHandler>();
            var gpo = serviceProvider.GetService<IGroupPolicyService>();

            var channelListUrl = Request.ChannelList;
            var autoUpdateDisabledArg = Request.AutoUpdateDisabled;
            var gpoChannel = gpo.GetChannel();
            var channel = Request.ChannelName;

            // Example: a request for channel Preview under a policy channel of Stable configures
            // Stable, and Stable is the name that gets validated.
            if (string.IsNullOrWhiteSpace(gpoChannel) == false)
            {
                Trace.WriteLine($"GPO policy override applied for Channel: {gpoChannel}");
                channel = gpoChannel;
            }

            if (string.IsNullOrWhiteSpace(channel) == false)
            {
                if (string.IsNullOrWhiteSpace(channelListUrl))
                {
                    return new CommandResult(
                        "Cannot validate channel name without -channelList. Supply -channelList <url> alongside -channel.",
                        (int)ExitCodes.ERROR);
                }

                // A null result means accept: either the name is listed or the list could not be
                // read.
                var validationError = await ValidateChannelAsync(serviceProvider, channel, channelListUrl).ConfigureAwait(false);
                if (validationError != null)
                    return validationError;
            }

            // An absent value leaves the setting unset; an unparseable one is rejected.
            bool? autoUpdateDisabled = null;
            if (autoUpdateDisabledArg != null)
            {
                // bool.TryParse is case-insensitive, so TRUE or false are accepted, while yes or 1
                // return an error.
                if (bool.TryParse(autoUpdateDisabledArg, out var parsed) == false)
                {
                    return new CommandResult(
                        $"Invalid -autoUpdateDisabled value '{autoUpdateDisabledArg}' (expected true or false).",
                        (int)ExitCodes.ERROR);
                }

                // The channel checked here may be the Group Policy one, so a policy channel
                // satisfies this rule even when the request named none.
                if (string.IsNullOrWhiteSpace(channel) || string.IsNullOrWhiteSpace(channelListUrl))
                {
                    return new CommandResult(
                        "-autoUpdateDisabled requires -channel and -channelList. Use set_auto_update_disabled to change it on a configured updater.",
                        (int)ExitCodes.ERROR);
                }

                autoUpdateDisabled = parsed;
            }

            var config = new Configuration(
                channel,
                installerConfigProvider.GetInstallerConfigurationFile(Request.ConfigPath),
                channelListUrl)
            {
                AutoUpdateDisabled = autoUpdateDisabled
            };

            var configHandler = serviceProvider.GetService<IConfigurationProvider>();

            // Only ConfigurationPersistenceException becomes an error result; any other exception
            // from SetConfiguration propagates out of this method.
            try
            {
                // Throws if the config could not be written, so a success result can never
                // follow a silent persistence failure.
                configHandler.SetConfiguration(config);
            }
            catch (ConfigurationPersistenceException e)
            {
                Trace.TraceError($"Configuration not persisted: {e.Message}");
                return new CommandResult($"Configuration not persisted: {e.Message}", (int)ExitCodes.ERROR);
            }

            // The success text is the configuration's own string form.
            return new CommandResult(config.ToString(), (int)ExitCodes.NO_ERROR);
        }

        /// <summary>
        /// Returns null when the channel exists or validation cannot run, and an error result only
        /// for a name that is absent from a fetched list.
        /// </summary>
        internal static async Task<CommandResult> ValidateChannelAsync(
            IServiceProvider serviceProvider, string channelName, string channelsListUrl)
        {
            ChannelJson channelsList;
            try
            {
                var cache = serviceProvider.GetService<IChannelsListCache>();
                channelsList = await cache.GetAsync(channelsListUrl).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The URL goes through ChannelsUrlRedaction before it is logged. A fetch failure
                // still lets configure proceed.
                Trace.TraceWarning($"ConfigureCommand: could not fetch channels list from '{ChannelsUrlRedaction.Redact(channelsListUrl)}' to validate channel '{channelName}': {ex.Message}. Proceeding without validation.");
                return null;
            }

            if (channelsList?.Channels == null)
            {
                Trace.TraceWarning($"ConfigureCommand: channels list at '{ChannelsUrlRedaction.Redact(channelsListUrl)}' returned no data; cannot validate channel '{channelName}'. Proceeding without validation.");
                return null;
            }

            // String == is ordinal, so matching is exact and case-sensitive: with channels Stable
            // and Preview, the name stable is rejected.
            if (channelsList.Channels.Any(c => c.Name == channelName))
                return null;

            // Blank names are left out of the listing, so channels Stable, an empty name and
            // Preview read as Stable, Preview.
            var available = string.Join(", ",
                channelsList.Channels
                    .Select(c => c.Name)
                    .Where(n => !string.IsNullOrWhiteSpace(n)));

            return new CommandResult(
                $"Channel '{channelName}' was not found in the channel list. Available channels: {available} (channel names are case-sensitive).",
                (int)ExitCodes.ERROR);
        }
    }
}
