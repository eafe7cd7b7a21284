using System;
using System.Threading.Tasks;

using UiPath.Connected.Updater.Client.Commands;
using UiPath.Connected.Updater.Core.Engine;
using UiPath.Connected.Updater.Shared;
using UiPath.Updater.Core.Microsoft;

namespace UiPath.Connected.Updater.Core.Command;

/// <summary>
/// Runs the go-ahead update cycle on the engine and returns the engine's exit code.
/// </summary>
internal class StartUpdateCommand : BaseCommand<StartUpdateRequest>
{
    public StartUpdateCommand(StartUpdateRequest request = null) : base(request)
    { }

    public override bool IsExclusive => true;

    protected override async Task<CommandResult> ExecuteInternal(IServiceProvider serviceProvider)
    {
        IEngine engine = serviceProvider.GetService<IEngine>();

        // A missing or stopped engine is rejected, and the go-ahead cycle is not started.
        if (engine is null || !engine.IsRunning)
        {
            return new CommandResult("Engine not available", (int)ExitCodes.ProcessFailure);
        }

        // The engine's code is passed through unchanged, including failures.
        int exitCode = await engine.StartGoAheadUpdate();

        // Empty response message — the exit code alone is the outcome.
        return new CommandResult(string.Empty, exitCode);
    }
}
