/*
 * Returns the platform status payload read from state as JSON, with exit code Success.
 * ExecuteInternal hands the payload to SerializeToJson, which uses the data-contract JSON
 * serializer, so the shape of the JSON follows the payload type's data-contract members. The
 * command takes no options, callers wait for it, and telemetry treats it as silent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using UiPath.Connected.Updater.Shared;
using UiPath.Updater.Core.Microsoft;

namespace UiPath.Connected.Updater.Core.Command;

internal class GetPlatformStatusCommand : BaseCommand, ICommand
{
    public bool IsValid => true;

    public override bool IsSilentTelemetryCommand => true;

    protected override string LongCommand => "get_platform_status";

    protected override string ShortCommand => "gps";

    public GetPlatformStatusCommand()
    {
        Wait = true;
    }

    public string GetHelpText() => FormatHelp("Returns the platform update status as JSON (status, last error, versions)");

    protected override Task<CommandResult> ExecuteInternal(IServiceProvider serviceProvider)
    {
        var payload = serviceProvider.GetService<IStateReader>().ReadPlatformStatus();
        return Task.FromResult(new CommandResult(SerializeToJson(payload), (int)Shared.ExitCodes.Success));
    }

    protected override List<(string optionToken, Delegate action)> GetFillOptions()
    {
        return new List<(string optionToken, Delegate action)>();
    }

    /// <summary>
    /// Writes the payload into a memory stream as UTF-8 JSON, then decodes the bytes back into a
    /// string. The stream is disposed once the text has been taken.
    /// </summary>
    private static string SerializeToJson(PlatformStatusPayload payload)
    {
        var serializer = new DataContractJsonSerializer(typeof(PlatformStatusPayload));

        using (var stream = new MemoryStream())
        {
            serializer.WriteObject(stream, payload);
            return Encoding.UTF8.GetString(stream.ToArray());
        }
    }
}
