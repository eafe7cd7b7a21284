/*
 * Changes the configured update channel after a chain of checks, each returning INVALID_ARGUMENT
 * with a message on failure. A channel argument must be given, and Group Policy must not pin a
 * channel. The updater must also be configured with a channels list URL, and
 * ConfigureCommand.ValidateChannelAsync must accept the name against that URL. Only then is a copy
 * of the configuration carrying the new name written back, and the name is echoed as the output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using UiPath.Connected.Updater.Core.StateManagement;
using UiPath.Connected.Updater.Shared;
using UiPath.Connected.Updater.Shared.GroupPolicy;
using UiPath.Updater.Core.Microsoft;

namespace UiPath.Connected.Updater.Core.Command;

internal class SetChannelCommand : BaseCommand, ICommand
{
    public bool IsValid => true;

    protected override string LongCommand => "set_channel";

    protected override string ShortCommand => "sc";

    public override bool IsSilentTelemetryCommand => true;

    public override bool AllowedInChangeSession => true;

    public string ChannelName { get; private set; } = string.Empty;

    public SetChannelCommand()
    {
        Wait = true;
        IsExclusive = true;
    }

    public string GetHelpText()
    {
        return FormatHelp("Sets the current update channel name") + "\n" +
               "Parameters:\n" +
               "-channel <channel_name> The name of the update channel";
    }

    protected override async Task<CommandResult> ExecuteInternal(IServiceProvider serviceProvider)
    {
        // A whitespace-only name counts as missing, the same as the empty default.
        if (string.IsNullOrWhiteSpace(ChannelName))
        {
            return new CommandResult("Missing -channel argument", (int)ExitCodes.INVALID_ARGUMENT);
        }

        var groupPolicyService = serviceProvider.GetService<IGroupPolicyService>();
        var groupPolicyChannel = groupPolicyService.GetChannel();
        // The policy check runs before any configuration read, so a pinned channel is reported
        // even on an unconfigured updater, and the rejection is also traced.
        if (!string.IsNullOrWhiteSpace(groupPolicyChannel))
        {
            var tracingMessage = $"Channel change rejected: Group Policy enforces channel '{groupPolicyChannel}'";
            Trace.WriteLine(tracingMessage);
            return new CommandResult($"Channel is locked to '{groupPolicyChannel}' by Group Policy and cannot be changed.", (int)ExitCodes.INVALID_ARGUMENT);
        }

        var configurationProvider = serviceProvider.GetService<IConfigurationProvider>();
        if (!configurationProvider.IsConfigured())
        {
            return new CommandResult("Updater is not configured. Run the Configure command first.", (int)ExitCodes.INVALID_ARGUMENT);
        }

        var current = configurationProvider.GetConfiguration();
        if (string.IsNullOrWhiteSpace(current.ChannelsDownloadURL))
        {
            return new CommandResult("Cannot validate channel name: no channels list URL is configured.", (int)ExitCodes.INVALID_ARGUMENT);
        }

        // A null result means the name passed validation; any other result is returned to the
        // caller as it is.
        var validationError = await ConfigureCommand
            .ValidateChannelAsync(serviceProvider, ChannelName, current.ChannelsDownloadURL)
            .ConfigureAwait(false);
        if (validationError != null)
        {
            return validationError;
        }

        // The with expression copies the current configuration and replaces only ChannelName, so
        // the channels URL and the other settings are kept.
        var updated = current with {ChannelName = ChannelName};
        configurationProvider.SetConfiguration(updated);

        return new CommandResult(ChannelName, (int)ExitCodes.SUCCESS);
    }

    protected override List<(string, Delegate)> GetFillOptions()
    {
        return new List<(string, Delegate)>
        {
            ("-channel", new Action<string>((val) => ChannelName = val))
        };
    }
}
