/*
 * Command request for the "is_busy" verb. It sets Wait with a WaitTimeout of 10000, is marked as a
 * silent telemetry command and takes no options.
 */
using System;
using System.Collections.Generic;

namespace UiPath.Connected.Updater.Client.Commands;

public class EngineBusyRequest : CommandRequest
{
    public EngineBusyRequest()
    {
        Wait = true;
        WaitTimeout = 10000;
    }

    protected override string LongCommand => "is_busy";

    protected override string ShortCommand => "ib";

    public override bool IsSilentTelemetryCommand => true;

    public override string GetHelpText() => FormatHelp("Returns whether the updater is currently performing an operation");
}
