/*
 * Hands a change to the engine with the request's Interactive flag and caller id, and returns the
 * engine's code with an empty message; the command runs exclusively and is not allowed within a
 * change session.
 */
using UiPath.Connected.Updater.Client.Commands;
using UiPath.Connected.Updater.Core.Engine;
using UiPath.Updater.Core.Microsoft;

namespace UiPath.Connected.Updater.Core.Command;

internal class ChangeCommand : BaseCommand<ChangeRequest>
{
    public ChangeCommand(ChangeRequest? request = null) : base(request)
    {
    }

    public override bool IsExclusive => true;

    protected override async Task<CommandResult> ExecuteInternal(IServiceProvider serviceProvider)
    {
        var engine = serviceProvider.GetService<IEngine>()!;
        var result = await engine.PerformChange(Request.Interactive, CallerId);

        return new CommandResult(string.Empty, result);
    }
}
