/*
 * Lets a running engine skip a pending delay. It tells the delay coordinator to allow installation
 * and the polling generator to stop its current wait. When the engine is stopped, it reports
 * ENGINE_NOT_RUNNING and touches neither service.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using UiPath.Connected.Updater.Shared;
using UiPath.Updater.Core.Microsoft;
using UiPath.Connected.Updater.Core.Delay;
using UiPath.Connected.Updater.Core.Engine;
using UiPath.Connected.Updater.Core.Engine.Polling;

namespace UiPath.Connected.Updater.Core.Command;

internal class SkipDelayCommand : BaseCommand, ICommand
{
    public bool IsValid => true;

    protected override string LongCommand => "skipDelay";
    protected override string ShortCommand => "sd";
 
    public string GetHelpText()
    {
        return "If possible, skips an existing delay and resumes installation. Does not allow further delays.";
    }

    protected override Task<CommandResult> ExecuteInternal(IServiceProvider serviceProvider)
    {
        var engine = serviceProvider.GetService<IEngine>();

        if (engine.IsRunning)
        {
            // The delay is lifted first and the polling wait is cut short second; neither call is
            // made unless the engine is running.
            serviceProvider.GetService<IDelayCoordinator>().ForceAllow();
            serviceProvider.GetService<IPollingGenerator>().SkipWait();
        }
        else
        {
            return Task.FromResult(new CommandResult("Engine not running", (int) ExitCodes.ENGINE_NOT_RUNNING));
        }


        return Task.FromResult(new CommandResult(string.Empty, (int)ExitCodes.SUCCESS));
    }

    /// <summary>
    /// The command takes no options.
    /// </summary>
    protected override List<(string, Delegate)> GetFillOptions()
    {
        return new List<(string, Delegate)>
        {
        };
    }
}
