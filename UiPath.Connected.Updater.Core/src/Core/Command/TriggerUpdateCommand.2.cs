/*
 * Asks a running, idle engine to start a full manual update and returns at once. SUCCESS means
 * only that the request was made, not that the update finished.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using UiPath.Connected.Updater.Shared;
using UiPath.Updater.Core.Microsoft;

namespace UiPath.Connected.Updater.Core.Command;

internal class TriggerUpdateCommand : BaseCommand, ICommand
{
    public bool IsValid => true;

    protected override string LongCommand => "trigger_update";

    protected override string ShortCommand => "tu";

    public TriggerUpdateCommand()
    {
        Wait = true;
        IsExclusive = true;
        WaitTimeout = 10000;
    }

    public string GetHelpText()
    {
        return FormatHelp("Requests a full unattended update (check, download, install); outcome via get_platform_status");
    }

    protected override Task<CommandResult> ExecuteInternal(IServiceProvider serviceProvider)
    {
        var engine = serviceProvider.GetService<Core.Engine.IEngine>();
        // Availability is checked before busy, so a stopped engine reports ENGINE_NOT_RUNNING
        // whatever IsBusy would say.
        if (engine == null || !engine.IsRunning)
        {
            return Task.FromResult(new CommandResult("Engine not running", (int)ExitCodes.ENGINE_NOT_RUNNING));
        }

        // A busy engine gets ENGINE_BUSY, and RequestManualUpdate is not called.
        if (engine.IsBusy)
        {
            return Task.FromResult(new CommandResult("An operation is in progress", (int)ExitCodes.ENGINE_BUSY));
        }

        engine.RequestManualUpdate();
        return Task.FromResult(new CommandResult(string.Empty, (int)ExitCodes.SUCCESS));
    }

    protected override List<(string, Delegate)> GetFillOptions()
    {
        return new List<(string, Delegate)>();
    }
}
