/*
 * Command request that starts the update process, with verb names from UpdaterConstants. It sets
 * Wait with no explicit timeout, and its help text skips FormatHelp.
 */
using System;
using System.Collections.Generic;
using UiPath.Connected.Updater.Shared;

namespace UiPath.Connected.Updater.Client.Commands;

public class StartUpdateRequest : CommandRequest
{
    public StartUpdateRequest()
    {
        Wait = true;
    }

    protected override string LongCommand => UpdaterConstants.StartUpdateVerbLong;

    protected override string ShortCommand => UpdaterConstants.StartUpdateVerbShort;

    public override string GetHelpText() => "Starts the update process";
}
