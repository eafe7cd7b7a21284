using System;
using System.Threading.Tasks;

using UiPath.Connected.Updater.Client;
using UiPath.Connected.Updater.Client.Commands;
using UiPath.Connected.Updater.Core.ApplicationConstants;
using UiPath.Connected.Updater.Shared;
using UiPath.Updater.Core.Microsoft;

namespace UiPath.Connected.Updater.Core.Command;

/// <summary>
/// Stops the listener (per-user hosts only) and the engine.
/// </summary>
public class StopCommand : BaseCommand<StopRequest>
{
    public StopCommand(StopRequest request = null) : base(request)
    { }

    protected override async Task<CommandResult> ExecuteInternal(IServiceProvider serviceProvider)
    {
        ICoreHostConstants constants = serviceProvider.GetService<ICoreHostConstants>();

        // Only the per-user host stops its command listener; other hosts skip straight to the engine.
        if (constants.HostType == CoreHostType.UserHost)
        {
            await serviceProvider.GetService<ICommandListener>().StopServer();
        }

        UiPath.Connected.Updater.Core.Engine.IEngine engine = serviceProvider.GetService<Engine.IEngine>();
        // Stop is called only on a running engine, so a repeated Stop still returns Success.
        if (engine.IsRunning)
        {
            engine.Stop();
        }

        return new CommandResult(string.Empty, (int)ExitCodes.Success);
    }
}
