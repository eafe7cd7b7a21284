/*
 * Reports, through the exit code alone, whether an update is ready or being installed. It reads
 * the UpdateReadyOrRunning field from IStateReader. A failed read maps to ENGINE_NOT_RUNNING and a
 * "true" value maps to UPDATE_READY_OR_RUNNING.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using UiPath.Connected.Updater.Shared;
using UiPath.Connected.Updater.Core.Telemetry;
using UiPath.Updater.Core.Microsoft;

namespace UiPath.Connected.Updater.Core.Command;

internal class UpdateReadyOrRunningCommand : BaseCommand, ICommand
{
    public bool IsValid => true;

    public override bool IsSilentTelemetryCommand => true;

    protected override string LongCommand => "update_ready_or_running";

    protected override string ShortCommand => "urr";

    public UpdateReadyOrRunningCommand()
    {
        Wait = true;
    }

    public string GetHelpText()
    {
        return "Checks if an update is available and ready for install";
    }

    protected override IPollingTelemetryThrottle GetResultThrottle(IServiceProvider serviceProvider)
    {
        // Supplies the IPollingTelemetryThrottle service as the throttle for this command's result
        // telemetry.
        return serviceProvider.GetService<IPollingTelemetryThrottle>();
    }

    protected override Task<CommandResult> ExecuteInternal(IServiceProvider serviceProvider)
    {
        var result = serviceProvider.GetService<IStateReader>().ReadUpdateReadyOrRunning();
        if (!result.Ok)
        {
            // The read's error text, such as "Engine not available", becomes the output; a null
            // error becomes empty.
            return Task.FromResult(new CommandResult(result.Error ?? string.Empty, (int)ExitCodes.ENGINE_NOT_RUNNING));
        }

        // Any value other than one that parses as true, such as "false", gives SUCCESS.
        var value = bool.TryParse(result.Value, out var b) && b;
        return Task.FromResult(new CommandResult(string.Empty, value ? (int)ExitCodes.UPDATE_READY_OR_RUNNING : (int)ExitCodes.SUCCESS));
    }

    protected override List<(string, Delegate)> GetFillOptions()
    {
        return [];
    }
}
