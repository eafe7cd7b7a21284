/*
 * Command request that reads the URI of the configured channel list, which may be an HTTP URL or a
 * local folder path. It sets Wait, is marked silent for telemetry and has no options.
 */
using System;
using System.Collections.Generic;
using UiPath.Connected.Updater.Shared;

namespace UiPath.Connected.Updater.Client.Commands;

public class GetChannelsUriRequest : CommandRequest
{
    public GetChannelsUriRequest()
    {
        Wait = true;
    }

    protected override string LongCommand => UpdaterConstants.GetChannelsUriVerbLong;

    protected override string ShortCommand => UpdaterConstants.GetChannelsUriVerbShort;

    public override bool IsSilentTelemetryCommand => true;

    public override string GetHelpText() => FormatHelp("Returns the URI of the configured channels list (HTTP URL or local folder path)");
}
