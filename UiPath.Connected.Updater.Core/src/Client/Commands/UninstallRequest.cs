/*
 * Command request for the "uninstall" verb. It waits with a WaitTimeout of 120000 and takes one
 * -interactive switch.
 */
using System;
using System.Collections.Generic;

namespace UiPath.Connected.Updater.Client.Commands;

public class UninstallRequest : CommandRequest
{
    public bool Interactive { get; private set; }

    public UninstallRequest()
    {
        Wait = true;
        WaitTimeout = 120000;
    }

    protected override string LongCommand => "uninstall";

    protected override string ShortCommand => "u";

    public override string GetHelpText() => $"{FormatHelp("Uninstalls current product")}\n" +
          "Parameters:\n" +
          "-interactive True to open the installer window";

    protected override List<(string, Delegate)> GetFillOptions()
    {
        // Interactive becomes true only when -interactive is present; the switch carries no value
        // to parse.
        return new List<(string, Delegate)>
        {
            ("-interactive", new Action(() => Interactive = true))
        };
    }
}
