/*
 * Command request for the "install" verb with three switches, -interactive, -startPolling and
 * -restarted, each of which turns its property on when present.
 */
using System;
using System.Collections.Generic;

namespace UiPath.Connected.Updater.Client.Commands;

public class InstallRequest : CommandRequest
{
    public bool Interactive { get; private set; }

    public bool StartPolling { get; private set; }

    public bool Restarted { get; private set; }

    public InstallRequest()
    {
        Wait = true;
        // A WaitTimeout of 840000 is the largest among these requests and is shared only with
        // UpgradeSyncRequest.
        WaitTimeout = 840000;
    }

    protected override string LongCommand => "install";

    protected override string ShortCommand => "i";

    /// <summary>
    /// The help text lists only -startPolling, though -interactive and -restarted are also
    /// accepted.
    /// </summary>
    public override string GetHelpText() => $"{FormatHelp("Installs the platform without attempting to update the Updater first")}\n" +
                                    $"Parameters: \n" +
                                    $"-startPolling True to also start the update cycle at the end of installation.\n";

    protected override List<(string, Delegate)> GetFillOptions()
    {
        return new List<(string, Delegate)>
        {
            ("-interactive", new Action(() => Interactive = true)),
            ("-startPolling", new Action(() => StartPolling = true)),
            ("-restarted", new Action(() => Restarted = true))
        };
    }
}
