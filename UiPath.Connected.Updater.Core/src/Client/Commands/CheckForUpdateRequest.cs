/*
 * Command request for the live update-check verb, whose names come from UpdaterConstants. It takes
 * no options.
 */
using System;
using System.Collections.Generic;
using UiPath.Connected.Updater.Shared;

namespace UiPath.Connected.Updater.Client.Commands;

public class CheckForUpdateRequest : CommandRequest
{
    public CheckForUpdateRequest()
    {
        // Unlike the requests with no constructor, it sets Wait and a WaitTimeout of 55000.
        Wait = true;
        WaitTimeout = 55000;
    }

    protected override string LongCommand => UpdaterConstants.CheckForUpdateVerbLong;

    protected override string ShortCommand => UpdaterConstants.CheckForUpdateVerbShort;

    public override string GetHelpText() => FormatHelp("Performs a live update check and returns the policy-resolved available platform version");
}
