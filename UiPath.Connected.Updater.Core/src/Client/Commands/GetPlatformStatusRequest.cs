/*
 * Command request that reads the platform update status as JSON; TriggerUpdateRequest's help text
 * points here for a triggered update's outcome. It sets Wait and is silent for telemetry.
 */
using System;
using System.Collections.Generic;
using UiPath.Connected.Updater.Shared;

namespace UiPath.Connected.Updater.Client.Commands;

public class GetPlatformStatusRequest : CommandRequest
{
    public GetPlatformStatusRequest()
    {
        Wait = true;
    }

    protected override string LongCommand => UpdaterConstants.GetPlatformStatusVerbLong;

    protected override string ShortCommand => UpdaterConstants.GetPlatformStatusVerbShort;

    public override bool IsSilentTelemetryCommand => true;

    public override string GetHelpText() => FormatHelp("Returns the platform update status as JSON (status, last error, versions)");
}
