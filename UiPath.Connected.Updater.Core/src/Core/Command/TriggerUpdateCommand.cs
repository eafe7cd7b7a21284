using System;
using System.Threading.Tasks;

using UiPath.Connected.Updater.Client.Commands;
using UiPath.Connected.Updater.Core.Engine;
using UiPath.Connected.Updater.Shared;
using UiPath.Updater.Core.Microsoft;

namespace UiPath.Connected.Updater.Core.Command;

/// <summary>
/// Asks the engine to check for updates now and only reports whether the request was
/// accepted — it does not wait for the result. Rejections (engine not running, operation
/// already in progress) surface as an ExitCodes value.
/// </summary>
internal class TriggerUpdateCommand : BaseCommand<TriggerUpdateRequest>
{
    public TriggerUpdateCommand(TriggerUpdateRequest request = null) : base(request)
    { }

    public override bool IsExclusive => true;

    protected override Task<CommandResult> ExecuteInternal(IServiceProvider serviceProvider)
    {
        UiPath.Connected.Updater.Core.Engine.IEngine engine = serviceProvider.GetService<UiPath.Connected.Updater.Core.Engine.IEngine>();

        // Null and stopped engines both return ProcessFailure; RequestManualUpdate is not called.
        if (engine is null || !engine.IsRunning)
        {
            return Task.FromResult(new CommandResult("Engine not running", (int)ExitCodes.ProcessFailure));
        }

        // A busy engine gets the distinct EngineBusy code rather than ProcessFailure, so callers
        // can tell it apart from a stopped engine.
        if (engine.IsBusy)
        {
            return Task.FromResult(new CommandResult("An operation is in progress", (int)ExitCodes.EngineBusy));
        }

        // Only queues the check; success means the request was accepted, not that an update was
        // found.
        engine.RequestManualUpdate();

        // Empty response message — the exit code alone is the answer.
        return Task.FromResult(new CommandResult(string.Empty, (int)ExitCodes.Success));
    }
}
