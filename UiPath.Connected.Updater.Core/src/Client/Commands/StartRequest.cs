/*
 * Command request for the "start" verb with a single -interactive switch. It does not set Wait.
 */
using System;
using System.Collections.Generic;

namespace UiPath.Connected.Updater.Client.Commands;

public class StartRequest : CommandRequest
{
    public bool Interactive { get; private set; }

    protected override string LongCommand => "start";

    protected override string ShortCommand => "s";

    /// <summary>
    /// The Parameters header is followed by no entries, so -interactive does not appear in the
    /// help.
    /// </summary>
    public override string GetHelpText() => $"{FormatHelp("Starts the update cycle")}\n" +
          "Parameters: \n";

    protected override List<(string, Delegate)> GetFillOptions()
    {
        return new List<(string, Delegate)>
        {
            ("-interactive", new Action(() => Interactive = true))
        };
    }
}
