/*
 * Shuts the updater down. In the user host it first stops the command listener's server, then it
 * stops the engine if it is running, and it always reports SUCCESS.
 */
using System;
using System.Threading.Tasks;
using UiPath.Connected.Updater.Core.ApplicationConstants;
using UiPath.Connected.Updater.Core.Engine;
using UiPath.Connected.Updater.Shared;
using UiPath.Updater.Core.Microsoft;

namespace UiPath.Connected.Updater.Core.Command;

public class StopCommand : BaseCommand, ICommand
{
    public bool IsValid => true;

    protected override string LongCommand => "stop";

    protected override string ShortCommand => "x";

    protected override async Task<CommandResult> ExecuteInternal(IServiceProvider serviceProvider)
    {
        var constants = serviceProvider.GetService<ICoreHostConstants>();
        // Only the user host stops its listener here; in any other host the server is left as it
        // is and only the engine is stopped.
        if (constants.HostType == CoreHostType.UserHost)
        {
            var commandHandler = serviceProvider.GetService<ICommandListener>();
            await commandHandler.StopServer();
        }

        var engine = serviceProvider.GetService<IEngine>();
        if (engine.IsRunning)
        {
            engine.Stop();
        }

        return new CommandResult(string.Empty, (int) ExitCodes.SUCCESS);
    }

    public string GetHelpText()
    {
        return FormatHelp("Stops everything");
    }

    protected override System.Collections.Generic.List<(string, Delegate)> GetFillOptions()
    {
        return
        [
        ];
    }

    /// <summary>
    /// Returns the long command name, "stop".
    /// </summary>
    public override string ToString()
    {
        return LongCommand;
    }
}
