/*
 * Starts the update engine, or resumes it if it is already running. A stopped engine first loads
 * its state, passing whether this process is the user host. It is paused at once if the updater
 * has no configuration, and is then run.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UiPath.Connected.Updater.Core.ApplicationConstants;
using UiPath.Connected.Updater.Core.Engine;
using UiPath.Connected.Updater.Core.StateManagement;
using UiPath.Connected.Updater.Shared;
using UiPath.Updater.Core.Microsoft;

namespace UiPath.Connected.Updater.Core.Command;

public class StartCommand : BaseCommand, ICommand
{
    public bool IsValid => true;

    public bool Interactive { get; private set; }

    protected override string LongCommand => "start";
    protected override string ShortCommand => "s";

    protected override async Task<CommandResult> ExecuteInternal(IServiceProvider serviceProvider)
    {
        var engine = serviceProvider.GetService<IEngine>();
        if (engine.IsRunning == false)
        {
            var constants = serviceProvider.GetService<ICoreHostConstants>();
            // The flag is true only for CoreHostType.UserHost, so any other host type loads with
            // false.
            engine.LoadState(constants.HostType == CoreHostType.UserHost);
            var configurationProvider = serviceProvider.GetService<IConfigurationProvider>();
            // The pause is awaited before Run, so an unconfigured engine starts out paused; a
            // later start command finds the engine running and takes the Resume branch.
            if (!configurationProvider.IsConfigured())
                await engine.Pause();
            engine.Run();
        }
        else
        {
            await engine.Resume();
        }

        return new CommandResult(string.Empty, (int) ExitCodes.SUCCESS);
    }

    public string GetHelpText()
    {
        return $"{FormatHelp("Starts the update cycle")}\n" +
          "Parameters: \n";
    }

    protected override List<(string, Delegate)> GetFillOptions()
    {
        return
        [
            ("-interactive", new Action(() => Interactive = true))
        ];
    }
}
