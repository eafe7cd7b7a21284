/*
 * Command request that asks whether auto-update is disabled by policy. It sets Wait, is marked
 * silent for telemetry and takes no options; SetAutoUpdateDisabledRequest changes the host's own
 * opt-out.
 */
using System;
using System.Collections.Generic;
using UiPath.Connected.Updater.Shared;

namespace UiPath.Connected.Updater.Client.Commands;

public class IsAutoUpdateDisabledRequest : CommandRequest
{
    public IsAutoUpdateDisabledRequest()
    {
        Wait = true;
    }

    protected override string LongCommand => UpdaterConstants.IsAutoUpdateDisabledVerbLong;

    protected override string ShortCommand => UpdaterConstants.IsAutoUpdateDisabledVerbShort;

    public override bool IsSilentTelemetryCommand => true;

    public override string GetHelpText() => FormatHelp("Returns whether auto-update is disabled (via GPO)");
}
