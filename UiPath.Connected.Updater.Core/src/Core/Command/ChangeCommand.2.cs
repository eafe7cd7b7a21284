/*
 * Defines the change verb ("change" or "g"). Its only own option, -interactive, sets a flag that
 * the engine's change operation receives together with the parsed caller id. The engine's result
 * becomes the exit code with an empty message, and the command is marked exclusive.
 */
using UiPath.Connected.Updater.Core.Engine;
using UiPath.Updater.Core.Microsoft;

namespace UiPath.Connected.Updater.Core.Command;

internal class ChangeCommand : BaseCommand, ICommand
{
    public bool IsValid => true;

    protected override async Task<CommandResult> ExecuteInternal(IServiceProvider serviceProvider)
    {
        var engine = serviceProvider.GetService<IEngine>();
        var result = await engine.PerformChange(Interactive, CallerId);
        return new CommandResult(string.Empty, result);
    }

    public string GetHelpText()
    {
        return FormatHelp("Changes the current platform") + "\n" +
               "Parameters:" + "\n" +
               "-interactive True to open the installer window";
    }

    protected override string LongCommand => "change";
    protected override string ShortCommand => "g";

    protected override List<(string, Delegate)> GetFillOptions()
    {
        return new List<(string, Delegate)>()
        {
            ("-interactive", new Action(() => Interactive = true))
        };
    }

    public bool Interactive { get; private set; }

    public override bool IsExclusive => true;
}
