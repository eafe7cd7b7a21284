/*
 * Command request that fetches the installed platform version and its products as JSON. Like the
 * other read-only queries, it sets Wait, is marked silent for telemetry and takes no options.
 */
using System;
using System.Collections.Generic;
using UiPath.Connected.Updater.Shared;

namespace UiPath.Connected.Updater.Client.Commands;

public class GetInstalledProductsRequest : CommandRequest
{
    public GetInstalledProductsRequest()
    {
        Wait = true;
    }

    protected override string LongCommand => UpdaterConstants.GetInstalledProductsVerbLong;

    protected override string ShortCommand => UpdaterConstants.GetInstalledProductsVerbShort;

    public override bool IsSilentTelemetryCommand => true;

    public override string GetHelpText() => FormatHelp("Returns the installed platform version and its products as JSON");
}
