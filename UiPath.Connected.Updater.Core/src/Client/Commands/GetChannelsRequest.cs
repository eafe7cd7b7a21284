/*
 * Command request that lists the available update channel names, with verb names from
 * UpdaterConstants. It sets Wait, is marked silent for telemetry and takes no options.
 */
using System;
using System.Collections.Generic;
using UiPath.Connected.Updater.Shared;

namespace UiPath.Connected.Updater.Client.Commands;

public class GetChannelsRequest : CommandRequest
{
    public GetChannelsRequest()
    {
        Wait = true;
    }

    protected override string LongCommand => UpdaterConstants.GetChannelsVerbLong;

    protected override string ShortCommand => UpdaterConstants.GetChannelsVerbShort;

    public override bool IsSilentTelemetryCommand => true;

    public override string GetHelpText() => FormatHelp("Returns the list of available update channel names");
}
