/*
 * Brings the engine into operation. The first call loads its state, pauses it when no
 * configuration exists yet, and then runs it; once the engine is running, later calls only resume
 * it. Either path ends in an empty Success result, since failures are not reported here.
 */
using System;
using System.Threading.Tasks;

using UiPath.Connected.Updater.Client;
using UiPath.Connected.Updater.Client.Commands;
using UiPath.Connected.Updater.Core.ApplicationConstants;
using UiPath.Connected.Updater.Core.Engine;
using UiPath.Connected.Updater.Core.StateManagement;
using UiPath.Connected.Updater.Shared;
using UiPath.Updater.Core.Microsoft;

namespace UiPath.Connected.Updater.Core.Command;

/// <summary>
/// Starts the engine the first time and resumes it on subsequent calls.
/// </summary>
public class StartCommand : BaseCommand<StartRequest>
{
    public StartCommand(StartRequest request = null) : base(request)
    { }

    protected override async Task<CommandResult> ExecuteInternal(IServiceProvider serviceProvider)
    {
        IEngine engine = serviceProvider.GetService<IEngine>();

        if (!engine.IsRunning)
        {
            ICoreHostConstants constants = serviceProvider.GetService<ICoreHostConstants>();
            // State is loaded per-user only in the per-user host.
            engine.LoadState(constants.HostType == CoreHostType.UserHost);

            // Pausing before Run makes an unconfigured updater start paused rather than active. A
            // later start call finds the engine running and takes the resume branch.
            if (!serviceProvider.GetService<IConfigurationProvider>().IsConfigured())
            {
                await engine.Pause();
            }

            engine.Run();
        }
        else
        {
            await engine.Resume();
        }

        return new CommandResult(string.Empty, (int)ExitCodes.Success);
    }
}
