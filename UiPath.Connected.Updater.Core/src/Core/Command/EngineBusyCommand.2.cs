/*
 * Answers whether the update engine is busy by reading the engine-busy state and mapping it to an
 * exit code. The code is EngineBusy when the stored value parses as true and Success otherwise,
 * and the output text is always empty. Callers wait for the answer, and telemetry treats the
 * command as silent.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UiPath.Updater.Core.Microsoft;

namespace UiPath.Connected.Updater.Core.Command;

internal class EngineBusyCommand : BaseCommand, ICommand
{
    internal const string VerbLong = "is_busy";

    internal const string VerbShort = "ib";

    public bool IsValid => true;

    protected override string LongCommand => VerbLong;

    protected override string ShortCommand => VerbShort;

    public override bool IsSilentTelemetryCommand => true;

    public EngineBusyCommand()
    {
        Wait = true;
        WaitTimeout = 10000;
    }

    public string GetHelpText() => FormatHelp("Returns whether the updater is currently performing an operation");

    protected override Task<CommandResult> ExecuteInternal(IServiceProvider serviceProvider)
    {
        var result = serviceProvider.GetService<IStateReader>().ReadEngineBusy();
        // A failed read, a value that will not parse, and false all count as not busy. For
        // example, the Value "True" gives EngineBusy, while "yes" fails TryParse and gives
        // Success.
        var busy = result.Ok && bool.TryParse(result.Value, out var parsedBusy) && parsedBusy;
        var output = busy ? ((int)Shared.ExitCodes.EngineBusy).ToString() : ((int)Shared.ExitCodes.Success).ToString();
        return Task.FromResult(new CommandResult(string.Empty, int.Parse(output)));
    }

    protected override List<(string optionToken, Delegate action)> GetFillOptions()
    {
        return new List<(string optionToken, Delegate action)>();
    }
}
