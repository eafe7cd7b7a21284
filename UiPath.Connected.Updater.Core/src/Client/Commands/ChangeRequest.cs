/*
 * Command request for the "change" verb (short "g"), whose only option is the -interactive switch.
 */
using System;
using System.Collections.Generic;

namespace UiPath.Connected.Updater.Client.Commands;

public class ChangeRequest : CommandRequest
{
    public bool Interactive { get; private set; }

    protected override string LongCommand => "change";

    protected override string ShortCommand => "g";

    public override string GetHelpText() => FormatHelp("Changes the current platform") + "\n" +
               "Parameters:" + "\n" +
               "-interactive True to open the installer window";

    protected override List<(string, Delegate)> GetFillOptions()
    {
        // A parameterless Action marks a switch with no value: its presence sets Interactive to
        // true, and without it the property stays false.
        return new List<(string, Delegate)>
        {
            ("-interactive", new Action(() => Interactive = true))
        };
    }
}
