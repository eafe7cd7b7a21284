/*
 * Reads several updater state fields in one call and returns them as one JSON document. The
 * "-flags" option parses an integer bitmask into Flags. ExecuteInternal then rejects an empty or
 * out-of-range mask, asks IStateReader only for the fields whose bits are set, and stores each
 * result on an UpdaterQueryResult. SerializeToJson writes that object with
 * DataContractJsonSerializer, and fields that were not selected stay unset on it.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using UiPath.Connected.Updater.Shared;
using UiPath.Updater.Core.Microsoft;

namespace UiPath.Connected.Updater.Core.Command;

internal class QueryInfoCommand : BaseCommand, ICommand
{
    /// <summary>
    /// A mask of zero makes the command invalid, including the zero left when "-flags" is absent or
    /// is not an integer.
    /// </summary>
    public bool IsValid => Flags != (UpdaterInfoFlags)0;

    protected override string LongCommand => "query_info";

    protected override string ShortCommand => "qi";

    public override bool IsSilentTelemetryCommand => true;

    public UpdaterInfoFlags Flags { get; private set; }

    public QueryInfoCommand()
    {
        Wait = true;
    }

    public string GetHelpText()
    {
        return FormatHelp("Returns multiple read-only updater state fields in one call, selected by bitmask.") + "\n" +
               "Parameters:\n" +
               "-flags <int>  Bitmask of UpdaterInfoFlags (CurrentChannel=1, Channels=2, ChannelsUri=4, UpdateReadyOrRunning=8, AutoUpdateDisabled=16, ChannelChangeAllowed=32)";
    }

    protected override async Task<CommandResult> ExecuteInternal(IServiceProvider serviceProvider)
    {
        // Only the low six bits are accepted. For example, 64 gives 64 & ~0x3F = 64, which is
        // non-zero, so the command returns INVALID_ARGUMENT with the raw number in the message; 63
        // passes.
        if (Flags == (UpdaterInfoFlags)0 || ((int)Flags & ~0x3F) != 0)
        {
            return new CommandResult($"Invalid {"-" + nameof(Flags).ToLowerInvariant()} value: {(int)Flags}", (int)ExitCodes.INVALID_ARGUMENT);
        }

        var reader = serviceProvider.GetService<IStateReader>();
        var result = new UpdaterQueryResult();

        if (Flags.HasFlag(UpdaterInfoFlags.CurrentChannel))
        {
            result.CurrentChannel = reader.ReadCurrentChannel();
        }

        if (Flags.HasFlag(UpdaterInfoFlags.ChannelsUri))
        {
            result.ChannelsUri = reader.ReadChannelsUri();
        }

        if (Flags.HasFlag(UpdaterInfoFlags.UpdateReadyOrRunning))
        {
            result.UpdateReadyOrRunning = reader.ReadUpdateReadyOrRunning();
        }

        if (Flags.HasFlag(UpdaterInfoFlags.AutoUpdateDisabled))
        {
            result.AutoUpdateDisabled = reader.ReadAutoUpdateDisabled();
        }

        if (Flags.HasFlag(UpdaterInfoFlags.ChannelChangeAllowed))
        {
            result.ChannelChangeAllowed = reader.ReadChannelChangeAllowed();
        }

        // The channel list is the only asynchronous read, and it is awaited before serialization.
        if (Flags.HasFlag(UpdaterInfoFlags.Channels))
        {
            result.Channels = await reader.ReadChannels();
        }

        var json = SerializeToJson(result);
        return new CommandResult(json, (int)ExitCodes.SUCCESS);
    }

    protected override List<(string, Delegate)> GetFillOptions()
    {
        return new List<(string, Delegate)>
        {
            ("-" + nameof(Flags).ToLowerInvariant(), new Action<string>((val) =>
            {
                // A value that is not an integer leaves Flags unchanged, so it stays zero unless
                // an earlier value set it.
                if (int.TryParse(val, out var intVal))
                {
                    Flags = (UpdaterInfoFlags)intVal;
                }
            }))
        };
    }

    private static string SerializeToJson(UpdaterQueryResult result)
    {
        // The serializer writes UTF-8 JSON into the memory stream, so decoding the buffer as UTF-8
        // gives back the JSON text.
        var serializer = new DataContractJsonSerializer(typeof(UpdaterQueryResult));
        using var stream = new MemoryStream();
        serializer.WriteObject(stream, result);
        return Encoding.UTF8.GetString(stream.ToArray());
    }
}
