/*
 * Command request for the "check" verb (short "ck"). It takes no options and does not set Wait.
 */
using System;
using System.Collections.Generic;

namespace UiPath.Connected.Updater.Client.Commands;

public class CheckNowRequest : CommandRequest
{
    protected override string LongCommand => "check";

    protected override string ShortCommand => "ck";

    public override string GetHelpText() => "Checks for updates and installs any if available";
}
