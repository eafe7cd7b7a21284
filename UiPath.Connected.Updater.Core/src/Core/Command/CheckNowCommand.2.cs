/*
 * Triggers an update cycle instead of running one. When the engine is running, it calls ForceRetry
 * on IMsiRetryCooldown and SkipWait on the polling generator. It then returns code 0 at once,
 * without waiting for any check or install; when the engine is not running it returns code 1.
 */
using UiPath.Connected.Updater.Core.Delay;
using UiPath.Connected.Updater.Core.Engine;
using UiPath.Connected.Updater.Core.Engine.Polling;
using UiPath.Updater.Core.Microsoft;

namespace UiPath.Connected.Updater.Core.Command;

internal class CheckNowCommand : BaseCommand, ICommand
{
    public bool IsValid => true;

    public string GetHelpText()
    {
        return "Checks for updates and installs any if available";
    }

    protected override Task<CommandResult> ExecuteInternal(IServiceProvider serviceProvider)
    {
        var engine = serviceProvider.GetService<IEngine>();
        if (!engine!.IsRunning)
        {
            return Task.FromResult(new CommandResult("Engine not running", 1));
        }

        serviceProvider.GetService<IMsiRetryCooldown>()!.ForceRetry();
        serviceProvider.GetService<IPollingGenerator>()!.SkipWait();
        return Task.FromResult(new CommandResult(string.Empty, 0));
    }

    protected override List<(string, Delegate)> GetFillOptions()
    {
        return new List<(string, Delegate)>();
    }

    protected override string LongCommand => "check";
    protected override string ShortCommand => "ck";
}
