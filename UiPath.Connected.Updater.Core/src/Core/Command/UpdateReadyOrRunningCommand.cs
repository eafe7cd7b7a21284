using System;
using System.Threading.Tasks;

using UiPath.Connected.Updater.Client.Commands;
using UiPath.Connected.Updater.Core.Telemetry;
using UiPath.Connected.Updater.Shared;
using UiPath.Updater.Core.Microsoft;

namespace UiPath.Connected.Updater.Core.Command;

/// <summary>
/// Reports whether the managed platform has an update ready or running (read-only). The answer
/// is carried by the exit code with an empty message. A failed read returns
/// ExitCodes.ProcessFailure with the read error as message.
/// </summary>
internal class UpdateReadyOrRunningCommand : BaseCommand<UpdateReadyOrRunningRequest>
{
    public UpdateReadyOrRunningCommand(UpdateReadyOrRunningRequest request = null) : base(request)
    { }

    /// <summary>
    /// Results of this polled query go through the polling telemetry throttle.
    /// </summary>
    protected override IPollingTelemetryThrottle GetResultThrottle(IServiceProvider serviceProvider)
        => serviceProvider.GetService<IPollingTelemetryThrottle>();

    protected override Task<CommandResult> ExecuteInternal(IServiceProvider serviceProvider)
    {
        QueryFieldResult result = serviceProvider.GetService<IStateReader>().ReadUpdateReadyOrRunning();
        if (!result.Ok)
        {
            // A null read error becomes an empty message.
            return Task.FromResult(new CommandResult(result.Error ?? string.Empty, (int)ExitCodes.ProcessFailure));
        }

        // A missing or unparseable Value counts as not ready; "true" maps to UpdateReadyOrRunning,
        // "false" to Success.
        bool ready = bool.TryParse(result.Value, out bool value) && value;
        ExitCodes exitCode = ready ? ExitCodes.UpdateReadyOrRunning : ExitCodes.Success;

        return Task.FromResult(new CommandResult(string.Empty, (int)exitCode));
    }
}
