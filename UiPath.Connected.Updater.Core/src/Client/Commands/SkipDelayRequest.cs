/*
 * Command request for the "skipDelay" verb (short "sd"). Its help text is returned as is, without
 * FormatHelp, and it takes no options.
 */
using System;
using System.Collections.Generic;

namespace UiPath.Connected.Updater.Client.Commands;

public class SkipDelayRequest : CommandRequest
{
    protected override string LongCommand => "skipDelay";

    protected override string ShortCommand => "sd";

    public override string GetHelpText() => "If possible, skips an existing delay and resumes installation. Does not allow further delays.";
}
