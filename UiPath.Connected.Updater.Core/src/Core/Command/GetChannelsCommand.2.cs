/*
 * Returns the available channel names from state, read asynchronously. A failed read returns the
 * error text with Fail, and a successful read returns the value with Success. The command takes no
 * options and callers wait for it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UiPath.Updater.Core.Microsoft;

namespace UiPath.Connected.Updater.Core.Command;

internal class GetChannelsCommand : BaseCommand, ICommand
{
    public const string ChannelSeparator = "\n";

    public bool IsValid => true;

    protected override string LongCommand => "get_channels";

    protected override string ShortCommand => "gcl";

    public override bool IsSilentTelemetryCommand => true;

    public GetChannelsCommand()
    {
        Wait = true;
    }

    public string GetHelpText() => FormatHelp("Returns the list of available update channel names");

    protected override async Task<CommandResult> ExecuteInternal(IServiceProvider serviceProvider)
    {
        var result = await serviceProvider.GetService<IStateReader>().ReadChannels();
        if (!result.Ok)
        {
            // A null error or a null value still produces a string, so the output text is never
            // null.
            return new CommandResult(result.Error ?? string.Empty, (int)Shared.ExitCodes.Fail);
        }

        return new CommandResult(result.Value ?? string.Empty, (int)Shared.ExitCodes.Success);
    }

    protected override List<(string optionToken, Delegate action)> GetFillOptions()
    {
        return new List<(string optionToken, Delegate action)>();
    }
}
