/*
 * Runs a live update check through the engine under a timeout and turns the outcome into a result
 * code, with the available platform version as the message on success. The constructor makes it a
 * waited, exclusive command. The check is refused with code 1 when no engine is running and with
 * 65 when no platform is installed locally.
 */
using UiPath.Connected.Updater.Core.Engine;
using UiPath.Connected.Updater.Core.Versioning;
using UiPath.Updater.Core.Microsoft;

namespace UiPath.Connected.Updater.Core.Command;

internal class CheckForUpdateCommand : BaseCommand, ICommand
{
    public bool IsValid => true;

    protected override string LongCommand => "check_for_update";
    protected override string ShortCommand => "cfu";

    internal int CheckTimeoutMs { get; set; } = 50000;

    public CheckForUpdateCommand()
    {
        Wait = true;
        IsExclusive = true;
        // 55000 ms leaves a 5000 ms margin over the default CheckTimeoutMs of 50000, so the
        // command's own timeout result can be produced inside this wait limit.
        WaitTimeout = 55000;
    }

    public string GetHelpText()
    {
        return FormatHelp("Performs a live update check and returns the policy-resolved available platform version");
    }

    protected override async Task<CommandResult> ExecuteInternal(IServiceProvider serviceProvider)
    {
        var engine = serviceProvider.GetService<IEngine>();
        if (engine is null or { IsRunning: false })
        {
            return new CommandResult("Engine not running", 1);
        }

        var engineState = serviceProvider.GetService<IEngineState>();
        if (engineState.CurrentPlatform is null)
        {
            return new CommandResult(string.Empty, 65); // No local copy
        }

        var checkTask = engine.CheckForUpdate();

        // When the delay finishes first the result is code 64, but the check task is not cancelled
        // and keeps running.
        if (await Task.WhenAny(checkTask, Task.Delay(CheckTimeoutMs)) != checkTask)
        {
            return new CommandResult("Update check timed out", 64);
        }

        var result = await checkTask;

        // An UpdateAvailable outcome with a null Candidate matches no arm but the last and returns
        // code 64, the same code as a timeout or a failed version comparison.
        return result.Outcome switch
        {
            UpdateCheckOutcome.UpdateAvailable when result.Candidate is not null => new CommandResult(result.Candidate.PlatformVersion, 0),
            UpdateCheckOutcome.UpToDate => new CommandResult(string.Empty, 71),
            UpdateCheckOutcome.NoPlatformInstalled => new CommandResult(string.Empty, 65),
            UpdateCheckOutcome.PolicyCapped => new CommandResult(string.Empty, 72),
            UpdateCheckOutcome.SignatureValidationFailed => new CommandResult(string.Empty, 69),
            UpdateCheckOutcome.VersionComparisonFailed => new CommandResult("Version comparison failed", 64),
            UpdateCheckOutcome.EngineBusy => new CommandResult("Engine is busy", 32),
            _ => new CommandResult("Update check failed", 64)
        };
    }

    protected override List<(string, Delegate)> GetFillOptions()
    {
        return new List<(string, Delegate)>();
    }
}
