/*
 * Command request that asks whether an update is ready for install or already running, using the
 * UpdateReady verb names from UpdaterConstants. It sets Wait and is marked silent for telemetry.
 */
using System;
using System.Collections.Generic;
using UiPath.Connected.Updater.Shared;

namespace UiPath.Connected.Updater.Client.Commands;

public class UpdateReadyOrRunningRequest : CommandRequest
{
    public UpdateReadyOrRunningRequest()
    {
        Wait = true;
    }

    protected override string LongCommand => UpdaterConstants.UpdateReadyVerbLong;

    protected override string ShortCommand => UpdaterConstants.UpdateReadyVerbShort;

    public override bool IsSilentTelemetryCommand => true;

    public override string GetHelpText() => "Checks if an update is available and ready for install";
}
