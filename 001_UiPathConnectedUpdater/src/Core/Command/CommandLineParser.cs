using System.Text.RegularExpressions;

namespace UiPath.Connected.Updater.Core.Command;

public static class CommandLineParser
{
    public static bool TryParse(string[] args, out ICommand command)
    {
        // Null or empty input falls through to HelpCommand with a false result.
        if (args is { Length: > 0 })
        {
            // The first command whose verb and options parse wins, so order matters when verbs
            // overlap. Each attempt uses a fresh instance because a failed parse can leave options
            // half-set.
            foreach (var allCommand in AllCommands)
            {
                var candidateCommand = allCommand();
                if (candidateCommand.TryParse(args))
                {
                    command = candidateCommand;
                    return true;
                }
            }
        }

        command = new HelpCommand();
        return false;
    }

    public static bool TryParse(string commandLine, out ICommand command)
    {
        var args = string.IsNullOrEmpty(commandLine)
            ? []
            : Regex.Matches(commandLine, @"[\""].+?[\""]|[^ ]+")
                .Cast<Match>()
                .Select(m => m.Value.Trim('"'))
                .ToArray();

        return TryParse(args, out command);
    }

    internal static Func<ICommand>[] AllCommands =>
    [
        () => new HelpCommand(),
        () => new StartCommand(),
        () => new StopCommand(),
        () => new UninstallCommand(),
        () => new ConfigureCommand(),
        () => new ChangeCommand(),
        () => new InstallCommand(),
        () => new SkipDelayCommand(),
        () => new CheckNowCommand(),
        () => new UpdateReadyOrRunningCommand(),
        () => new StartUpdateCommand(),
        () => new GetChannelCommand(),
        () => new SetChannelCommand(),
        () => new GetChannelsCommand(),
        () => new GetChannelsUriCommand(),
        () => new IsAutoUpdateDisabledCommand(),
        () => new QueryInfoCommand(),
        () => new FirstInstallPendingCommand(),
        () => new EngineBusyCommand(),
        () => new GetPlatformStatusCommand(),
        () => new GetMaxAllowedVersionCommand(),
        () => new CheckForUpdateCommand(),
        () => new TriggerUpdateCommand(),
    ];
}
