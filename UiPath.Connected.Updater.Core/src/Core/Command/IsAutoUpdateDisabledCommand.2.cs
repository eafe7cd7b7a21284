/*
 * Answers, by exit code alone and with empty output, whether auto-update is disabled. It reads the
 * field through the IStateReader service and maps it to AUTO_UPDATE_DISABLED or SUCCESS.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using UiPath.Connected.Updater.Shared;
using UiPath.Updater.Core.Microsoft;

namespace UiPath.Connected.Updater.Core.Command;

internal class IsAutoUpdateDisabledCommand : BaseCommand, ICommand
{
    public bool IsValid => true;

    protected override string LongCommand => "is_auto_update_disabled";

    protected override string ShortCommand => "iaud";

    public override bool IsSilentTelemetryCommand => true;

    public IsAutoUpdateDisabledCommand()
    {
        Wait = true;
    }

    public string GetHelpText()
    {
        return FormatHelp("Returns whether auto-update is disabled (via GPO)");
    }

    protected override Task<CommandResult> ExecuteInternal(IServiceProvider serviceProvider)
    {
        var stateReader = serviceProvider.GetService<IStateReader>();
        var result = stateReader.ReadAutoUpdateDisabled();
        // A failed read or a value that does not parse as a boolean counts as enabled, so only a
        // successful "true" yields AUTO_UPDATE_DISABLED; StateReader's version of this read always
        // reports Ok with "true" or "false".
        var disabled = result.Ok && bool.TryParse(result.Value, out var value) && value;
        return Task.FromResult(new CommandResult(string.Empty, disabled ? (int)ExitCodes.AUTO_UPDATE_DISABLED : (int)ExitCodes.SUCCESS));
    }

    /// <summary>
    /// The command takes no options.
    /// </summary>
    protected override List<(string, Delegate)> GetFillOptions()
    {
        return new List<(string, Delegate)>();
    }
}
