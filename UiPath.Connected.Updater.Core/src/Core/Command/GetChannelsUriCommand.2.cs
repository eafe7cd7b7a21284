/*
 * Returns the configured channels-list location from state with exit code Success. The output is
 * empty when no value is stored. Like the other read-only get commands here, it takes no options
 * and callers wait for its result.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UiPath.Updater.Core.Microsoft;

namespace UiPath.Connected.Updater.Core.Command;

internal class GetChannelsUriCommand : BaseCommand, ICommand
{
    public bool IsValid => true;

    protected override string LongCommand => "get_channels_uri";

    protected override string ShortCommand => "gcu";

    public override bool IsSilentTelemetryCommand => true;

    /// <summary>
    /// No WaitTimeout is set here, unlike in the busy and first-install-pending queries.
    /// </summary>
    public GetChannelsUriCommand()
    {
        Wait = true;
    }

    public string GetHelpText() => FormatHelp("Returns the URI of the configured channels list (HTTP URL or local folder path)");

    protected override Task<CommandResult> ExecuteInternal(IServiceProvider serviceProvider)
    {
        var result = serviceProvider.GetService<IStateReader>().ReadChannelsUri();
        return Task.FromResult(new CommandResult(result.Value ?? string.Empty, (int)Shared.ExitCodes.Success));
    }

    protected override List<(string optionToken, Delegate action)> GetFillOptions()
    {
        return new List<(string optionToken, Delegate action)>();
    }
}
