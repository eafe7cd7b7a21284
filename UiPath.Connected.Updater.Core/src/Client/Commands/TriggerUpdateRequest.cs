/*
 * Command request that asks for a full unattended update. It sets Wait with a WaitTimeout of
 * 10000; per its help text, the update's outcome is read through the platform status command.
 */
using System;
using System.Collections.Generic;
using UiPath.Connected.Updater.Shared;

namespace UiPath.Connected.Updater.Client.Commands;

public class TriggerUpdateRequest : CommandRequest
{
    public TriggerUpdateRequest()
    {
        Wait = true;
        WaitTimeout = 10000;
    }

    protected override string LongCommand => UpdaterConstants.TriggerUpdateVerbLong;

    protected override string ShortCommand => UpdaterConstants.TriggerUpdateVerbShort;

    public override string GetHelpText() => FormatHelp("Requests a full unattended update (check, download, install); outcome via get_platform_status");
}
