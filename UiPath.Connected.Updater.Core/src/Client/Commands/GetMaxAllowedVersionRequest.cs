/*
 * Command request that reads the effective MaxAllowedVersion policy value, which per its help text
 * is empty when not set. It sets Wait, is silent for telemetry and takes no options.
 */
using System;
using System.Collections.Generic;
using UiPath.Connected.Updater.Shared;

namespace UiPath.Connected.Updater.Client.Commands;

public class GetMaxAllowedVersionRequest : CommandRequest
{
    public GetMaxAllowedVersionRequest()
    {
        Wait = true;
    }

    protected override string LongCommand => UpdaterConstants.GetMaxAllowedVersionVerbLong;

    protected override string ShortCommand => UpdaterConstants.GetMaxAllowedVersionVerbShort;

    public override bool IsSilentTelemetryCommand => true;

    public override string GetHelpText() => FormatHelp("Returns the effective MaxAllowedVersion policy value (empty when not set)");
}
