/*
 * Command request for the "stop" verb (short "x"), which takes no options.
 */
using System;
using System.Collections.Generic;

namespace UiPath.Connected.Updater.Client.Commands;

public class StopRequest : CommandRequest
{
    protected override string LongCommand => "stop";

    protected override string ShortCommand => "x";

    public override string GetHelpText() => FormatHelp("Stops everything");

    /// <summary>
    /// Returns the long verb, so the request prints as "stop".
    /// </summary>
    public override string ToString()
    {
        return LongCommand;
    }
}
