/*
 * Command request that sets or clears the host's auto-update opt-out from a value option whose
 * name comes from Parameters.
 */
using System;
using System.Collections.Generic;
using UiPath.Connected.Updater.Shared;

namespace UiPath.Connected.Updater.Client.Commands;

public class SetAutoUpdateDisabledRequest : CommandRequest
{
    /// <summary>
    /// Stored as the raw string and null when the option is absent. This class adds no IsValid
    /// check, so a missing value is not rejected here.
    /// </summary>
    public string? Value { get; private set; }

    public SetAutoUpdateDisabledRequest()
    {
        Wait = true;
    }

    protected override string LongCommand => UpdaterConstants.SetAutoUpdateDisabledVerbLong;

    protected override string ShortCommand => UpdaterConstants.SetAutoUpdateDisabledVerbShort;

    public override string GetHelpText() => FormatHelp("Sets or clears the host's auto-update opt-out") + "\n" +
               "Parameters:\n" +
               "-value <true|false> True to disable auto-update";

    protected override List<(string, Delegate)> GetFillOptions()
    {
        return new List<(string, Delegate)>
        {
            (Parameters.Value, new Action<string>(val => Value = val))
        };
    }
}
