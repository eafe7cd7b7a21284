/*
 * Asks the engine to start a check right away without waiting for it: code 0 if the engine
 * accepted, otherwise code 1 with "Engine not running"; unlike the update check, this command is
 * not exclusive.
 */
using System;
using System.Threading.Tasks;
using UiPath.Connected.Updater.Client.Commands;
using UiPath.Connected.Updater.Core.Engine;
using UiPath.Updater.Core.Microsoft;

namespace UiPath.Connected.Updater.Core.Command;

internal class CheckNowCommand : BaseCommand<CheckNowRequest>
{
    public CheckNowCommand(CheckNowRequest? request = null) : base(request)
    {
    }

    protected override Task<CommandResult> ExecuteInternal(IServiceProvider serviceProvider)
    {
        var engine = serviceProvider.GetService<IEngine>()!;
        var triggered = engine.RequestCheckNow();
        CommandResult result = triggered ? new CommandResult(string.Empty, 0) : new CommandResult("Engine not running", 1);

        return Task.FromResult(result);
    }
}
