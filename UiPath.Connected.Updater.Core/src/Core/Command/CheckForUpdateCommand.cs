/*
 * Asks the running engine for an update check, bounded by CheckTimeoutMs, and maps the outcome
 * onto numeric result codes. Before any check starts it returns code 1 when no engine is
 * registered or the engine is not running, and code 65 when no platform is installed.
 */
using System;
using System.Threading.Tasks;
using UiPath.Connected.Updater.Client.Commands;
using UiPath.Connected.Updater.Core.Engine;
using UiPath.Updater.Core.Microsoft;

namespace UiPath.Connected.Updater.Core.Command;

internal class CheckForUpdateCommand : BaseCommand<CheckForUpdateRequest>
{
    /// <summary>
    /// Timeout in milliseconds for the engine check; the default 50_000 is 50 seconds, and internal
    /// code may change it.
    /// </summary>
    internal int CheckTimeoutMs { get; set; } = 50_000;

    public CheckForUpdateCommand(CheckForUpdateRequest? request = null) : base(request)
    {
    }

    public override bool IsExclusive => true;

    protected override async Task<CommandResult> ExecuteInternal(IServiceProvider serviceProvider)
    {
        var engine = serviceProvider.GetService<IEngine>();

        if (engine is null || !engine.IsRunning)
        {
            return new CommandResult("Engine not running", 1);
        }

        var state = serviceProvider.GetService<IEngineState>()!;
        if (state.CurrentPlatform is null)
        {
            return new CommandResult(string.Empty, 65); // CheckStatus.NeedsInstall
        }

        var checkTask = engine.CheckForUpdate();
        // Races the check against a delay; if the delay wins, the command returns code 64 and the
        // check task is not cancelled.
        var completedTask = await Task.WhenAny(checkTask, Task.Delay(CheckTimeoutMs));

        if (completedTask != checkTask)
        {
            return new CommandResult("Update check timed out", 64); // CheckStatus.Error
        }

        var result = await checkTask;

        // Only UpdateAvailable carries a message, the candidate's PlatformVersion with code 0. If
        // Candidate is null, that arm's guard fails and the default arm returns 64 "Update check
        // failed", as it does for any unlisted outcome.
        return result.Outcome switch
        {
            UpdateCheckOutcome.UpdateAvailable when result.Candidate is not null => new CommandResult(
                result.Candidate.PlatformVersion, 0), // CheckStatus.Ready
            UpdateCheckOutcome.UpToDate => new CommandResult(string.Empty, 71), // CheckStatus.UpToDate
            UpdateCheckOutcome.NoPlatformInstalled => new CommandResult(string.Empty, 65), // CheckStatus.NeedsInstall
            UpdateCheckOutcome.PolicyCapped => new CommandResult(string.Empty, 72), // CheckStatus.Capped
            UpdateCheckOutcome.SignatureValidationFailed => new CommandResult(string.Empty, 69), // CheckStatus.Invalid
            UpdateCheckOutcome.VersionComparisonFailed => new CommandResult("Version comparison failed", 64), // CheckStatus.Error
            UpdateCheckOutcome.EngineBusy => new CommandResult("Engine is busy", 32), // CheckStatus.EngineBusy
            _ => new CommandResult("Update check failed", 64) // CheckStatus.Error
        };
    }
}
