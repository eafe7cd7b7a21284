/*
 * Asks the engine to skip its pending rollout delay and turns the engine's yes/no answer into a
 * command result. The work is synchronous, so each outcome is wrapped with Task.FromResult.
 */
using System;
using System.Threading.Tasks;

using UiPath.Connected.Updater.Client;
using UiPath.Connected.Updater.Client.Commands;
using UiPath.Connected.Updater.Core.Engine;
using UiPath.Connected.Updater.Shared;
using UiPath.Updater.Core.Microsoft;

namespace UiPath.Connected.Updater.Core.Command;

/// <summary>
/// Asks the engine to skip the pending rollout delay.
/// </summary>
internal class SkipDelayCommand : BaseCommand<SkipDelayRequest>
{
    public SkipDelayCommand(SkipDelayRequest request = null) : base(request) { }

    protected override Task<CommandResult> ExecuteInternal(IServiceProvider serviceProvider)
    {
        IEngine engine = serviceProvider.GetService<IEngine>();

        // A false answer is reported as "Engine not running" with ProcessFailure.
        if (!engine.RequestSkipDelay())
        {
            return Task.FromResult(new CommandResult("Engine not running", (int)ExitCodes.ProcessFailure));
        }

        // On acceptance the message stays empty and the Success exit code is the whole answer.
        return Task.FromResult(new CommandResult(string.Empty, (int)ExitCodes.Success));
    }
}
