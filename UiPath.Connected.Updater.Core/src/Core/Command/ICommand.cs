using UiPath.Connected.Updater.Client.Commands;

namespace UiPath.Connected.Updater.Core.Command;

public interface ICommand
{
    CommandRequest Request { get; }
    /// <summary>
    /// The command resolves its dependencies from this provider rather than holding them itself.
    /// </summary>
    Task<CommandResult> Execute(IServiceProvider serviceProvider);
    bool Wait { get; }
    bool IsExclusive { get; }

    // Can the engine run this command as its owner-side work during an active change session?
    bool AllowedInChangeSession { get; }
}
