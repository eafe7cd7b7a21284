/*
 * Reports whether an interrupted interactive first install is waiting to resume. It returns exit
 * code FirstInstallPending when the stored flag parses as true and Success otherwise, always with
 * empty output. Telemetry treats it as silent, and callers wait for its result.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UiPath.Updater.Core.Microsoft;

namespace UiPath.Connected.Updater.Core.Command;

internal class FirstInstallPendingCommand : BaseCommand, ICommand
{
    internal const string VerbLong = "first_install_pending";

    internal const string VerbShort = "fip";

    public bool IsValid => true;

    protected override string LongCommand => VerbLong;

    protected override string ShortCommand => VerbShort;

    public override bool IsSilentTelemetryCommand => true;

    public FirstInstallPendingCommand()
    {
        Wait = true;
        WaitTimeout = 15000;
    }

    public string GetHelpText() => FormatHelp("Returns whether an interrupted interactive first install is pending resume");

    protected override Task<CommandResult> ExecuteInternal(IServiceProvider serviceProvider)
    {
        var result = serviceProvider.GetService<IStateReader>().ReadFirstInstallPending();
        // A read failure, a missing value, or any text other than a bool true counts as not
        // pending. For example, a Value of "false" or null gives Success.
        var pending = result.Ok && bool.TryParse(result.Value, out var parsedPending) && parsedPending;
        var output = pending ? ((int)Shared.ExitCodes.FirstInstallPending).ToString() : ((int)Shared.ExitCodes.Success).ToString();
        return Task.FromResult(new CommandResult(string.Empty, int.Parse(output)));
    }

    protected override List<(string optionToken, Delegate action)> GetFillOptions()
    {
        return new List<(string optionToken, Delegate action)>();
    }
}
