/*
 * Command request that reads the current update channel name. It sets Wait, is marked as a silent
 * telemetry command and takes no options.
 */
using System;
using System.Collections.Generic;
using UiPath.Connected.Updater.Shared;

namespace UiPath.Connected.Updater.Client.Commands;

public class GetChannelRequest : CommandRequest
{
    public GetChannelRequest()
    {
        Wait = true;
    }

    protected override string LongCommand => UpdaterConstants.GetChannelVerbLong;

    protected override string ShortCommand => UpdaterConstants.GetChannelVerbShort;

    public override bool IsSilentTelemetryCommand => true;

    public override string GetHelpText() => FormatHelp("Returns the current update channel name");
}
