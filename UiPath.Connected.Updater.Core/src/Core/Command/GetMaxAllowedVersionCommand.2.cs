/*
 * Reads the MaxAllowedVersion policy from state and returns it as the command's output. It takes
 * no options, telemetry treats it as silent, and callers wait for its result.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UiPath.Updater.Core.Microsoft;

namespace UiPath.Connected.Updater.Core.Command;

// Prints the effective MaxAllowedVersion policy value; the result is empty with a
// Success exit code when the policy is unset.
internal class GetMaxAllowedVersionCommand : BaseCommand, ICommand
{
    public bool IsValid => true;

    public override bool IsSilentTelemetryCommand => true;

    protected override string LongCommand => "get_max_allowed_version";

    protected override string ShortCommand => "gmav";

    public GetMaxAllowedVersionCommand()
    {
        Wait = true;
    }

    public string GetHelpText() => FormatHelp("Returns the effective MaxAllowedVersion policy value (empty when not set)");

    protected override Task<CommandResult> ExecuteInternal(IServiceProvider serviceProvider)
    {
        var result = serviceProvider.GetService<IStateReader>().ReadMaxAllowedVersion();
        // Ok is not checked, so a failed read also gives empty output with Success and looks the
        // same as an unset policy.
        return Task.FromResult(new CommandResult(result.Value ?? string.Empty, (int)Shared.ExitCodes.Success));
    }

    protected override List<(string optionToken, Delegate action)> GetFillOptions()
    {
        return new List<(string optionToken, Delegate action)>();
    }
}
