/*
 * Returns the current update channel name read from state, with exit code Success whatever the
 * read's Ok flag says. It takes no options, and callers wait for its result.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UiPath.Updater.Core.Microsoft;

namespace UiPath.Connected.Updater.Core.Command;

internal class GetChannelCommand : BaseCommand, ICommand
{
    public bool IsValid =>  true;

    protected override string LongCommand => "get_channel";

    protected override string ShortCommand => "gc";

    public override bool IsSilentTelemetryCommand => true;

    public GetChannelCommand()
    {
        Wait = true;
    }

    public string GetHelpText() => FormatHelp("Returns the current update channel name");

    protected override Task<CommandResult> ExecuteInternal(IServiceProvider serviceProvider)
    {
        var result = serviceProvider.GetService<IStateReader>().ReadCurrentChannel();
        // A null value becomes empty output, so callers see an empty channel name rather than an
        // error code.
        return Task.FromResult(new CommandResult(result.Value ?? string.Empty, (int)Shared.ExitCodes.Success));
    }

    protected override List<(string optionToken, Delegate action)> GetFillOptions()
    {
        return new List<(string optionToken, Delegate action)>();
    }
}
