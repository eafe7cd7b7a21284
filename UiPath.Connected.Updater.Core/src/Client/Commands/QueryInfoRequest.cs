/*
 * Command request that fetches several read-only updater state fields in one call. The fields are
 * chosen by an UpdaterInfoFlags bitmask given as an integer option.
 */
using System;
using System.Collections.Generic;
using UiPath.Connected.Updater.Shared;

namespace UiPath.Connected.Updater.Client.Commands;

public class QueryInfoRequest : CommandRequest
{
    public UpdaterInfoFlags Flags { get; private set; }

    public QueryInfoRequest()
    {
        Wait = true;
    }

    protected override string LongCommand => UpdaterConstants.QueryInfoVerbLong;

    protected override string ShortCommand => UpdaterConstants.QueryInfoVerbShort;

    public override bool IsSilentTelemetryCommand => true;

    /// <summary>
    /// A zero mask makes the request invalid, and that includes the case where the option is
    /// missing.
    /// </summary>
    public override bool IsValid => Flags != (UpdaterInfoFlags)0;

    public override string GetHelpText() => FormatHelp("Returns multiple read-only updater state fields in one call, selected by bitmask.") + "\n" +
               "Parameters:\n" +
               "-flags <int>  Bitmask of UpdaterInfoFlags (CurrentChannel=1, Channels=2, ChannelsUri=4, UpdateReadyOrRunning=8, AutoUpdateDisabled=16, ChannelChangeAllowed=32)";

    protected override List<(string, Delegate)> GetFillOptions()
    {
        return new List<(string, Delegate)>
        {
            (Parameters.Flags, new Action<string>(val =>
            {
                // An unparsable value leaves Flags at zero, so the command reports an invalid
                // argument instead of querying nothing.
                if (int.TryParse(val, out var intVal))
                {
                    // The integer is cast with no range check. For example, 3 selects
                    // CurrentChannel and Channels by the help text's values, and bits beyond the
                    // listed ones pass through unchanged.
                    Flags = (UpdaterInfoFlags)intVal;
                }
            }))
        };
    }
}
