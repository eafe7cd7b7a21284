/*
 * Runs an unattended update on a running engine and returns the engine's own exit code. The engine
 * receives a TaskCompletionSource and the command awaits its task, so the result comes back only
 * once the engine sets the outcome.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using UiPath.Connected.Updater.Shared;
using UiPath.Updater.Core.Microsoft;

namespace UiPath.Connected.Updater.Core.Command;

internal class StartUpdateCommand : BaseCommand, ICommand
{
    public bool IsValid => true;

    protected override string LongCommand => "start_update";

    protected override string ShortCommand => "su";

    public StartUpdateCommand()
    {
        Wait = true;
        IsExclusive = true;
    }

    public string GetHelpText()
    {
        return "Starts the update process";
    }

    protected override async Task<CommandResult> ExecuteInternal(IServiceProvider serviceProvider)
    {
        var engine = serviceProvider.GetService<Core.Engine.IEngine>();
        // A missing engine service and a stopped engine both map to ENGINE_NOT_RUNNING.
        if (engine == null || !engine.IsRunning)
        {
            return new CommandResult("Engine not available", (int)ExitCodes.ENGINE_NOT_RUNNING);
        }

        var tcs = new TaskCompletionSource<ExitCodes>();
        engine.PerformUnattendedUpdate(tcs);
        var exitCode = await tcs.Task;

        // The ExitCodes value set by the engine becomes the command's exit code, with empty
        // output.
        return new CommandResult(string.Empty, (int)exitCode);
    }

    protected override List<(string, Delegate)> GetFillOptions()
    {
        return
        [];
    }

}
