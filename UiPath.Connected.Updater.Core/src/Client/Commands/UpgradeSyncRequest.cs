/*
 * Command request for the "upgrade-sync" verb, which upgrades the platform now. It sets Wait with
 * the same 840000 WaitTimeout as InstallRequest.
 */
using System;
using System.Collections.Generic;

namespace UiPath.Connected.Updater.Client.Commands;

public class UpgradeSyncRequest : CommandRequest
{
    public bool Interactive { get; private set; }

    public bool FreezeAutoUpdate { get; private set; }

    public UpgradeSyncRequest()
    {
        Wait = true;
        WaitTimeout = 840000;
    }

    protected override string LongCommand => "upgrade-sync";

    protected override string ShortCommand => "usy";

    public override string GetHelpText() => FormatHelp("Upgrades the platform now, waiting for the result") + "\n" +
               "Parameters:\n" +
               "-interactive True to show the installer's result\n" +
               "-freezeAutoUpdate True to keep auto-update off while the upgrade runs";

    protected override List<(string, Delegate)> GetFillOptions()
    {
        // Takes two switches: -interactive to show the installer's result and -freezeAutoUpdate to
        // keep auto-update off during the upgrade. Each is false unless present.
        return new List<(string, Delegate)>
        {
            ("-interactive", new Action(() => Interactive = true)),
            ("-freezeAutoUpdate", new Action(() => FreezeAutoUpdate = true))
        };
    }
}
