using System;
using System.Collections.Generic;

namespace UiPath.Connected.Updater.Client.Commands;

public class FirstInstallPendingRequest : CommandRequest
{
    public FirstInstallPendingRequest()
    {
        Wait = true;
        WaitTimeout = 15000;
    }

    protected override string LongCommand => "first_install_pending";

    protected override string ShortCommand => "fip";

    public override bool IsSilentTelemetryCommand => true;

    /// <summary>
    /// The resume probe: no reply means the daemon could not answer, which the caller treats as a failure.
    /// </summary>
    public override bool NoResultIsFailure => true;

    public override string GetHelpText() => FormatHelp("Returns whether an interrupted interactive first install is pending resume");
}
