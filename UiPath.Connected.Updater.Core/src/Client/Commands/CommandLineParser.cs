/*
 * Turns command-line input into a CommandRequest by trying each request type in a fixed list until
 * one accepts the arguments. A raw command-line string is first split into tokens and then takes
 * the same array path. When nothing matches, the caller gets a HelpRequest and false.
 */
using System.Text.RegularExpressions;

namespace UiPath.Connected.Updater.Client.Commands;

public static class CommandLineParser
{
    public static bool TryParse(string[] args, out CommandRequest command)
    {
        // Null or empty input falls through to HelpRequest with a false result.
        if (args is { Length: > 0 })
        {
            // The first command whose verb and options parse wins, so order matters when verbs
            // overlap. Each attempt uses a fresh instance because a failed parse can leave options
            // half-set.
            foreach (var allCommand in AllRequests)
            {
                var candidateCommand = allCommand();
                if (candidateCommand.TryParse(args))
                {
                    command = candidateCommand;
                    return true;
                }
            }
        }

        // The out value is never null: on failure it is a fresh HelpRequest.
        command = new HelpRequest();
        return false;
    }

    public static bool TryParse(string commandLine, out CommandRequest command)
    {
        // Each token is either a quoted run up to the next quote or a run of non-space characters,
        // with quotes trimmed from the ends; for example, install --path "C:\My Dir" yields
        // install, --path and C:\My Dir.
        var args = string.IsNullOrEmpty(commandLine)
            ? []
            : Regex.Matches(commandLine, @"[\""].+?[\""]|[^ ]+")
                .Cast<Match>()
                .Select(m => m.Value.Trim('"'))
                .ToArray();

        return TryParse(args, out command);
    }

    /// <summary>
    /// The property builds a new array of factories on every read, and its order sets precedence,
    /// so HelpRequest is tried first.
    /// </summary>
    internal static Func<CommandRequest>[] AllRequests =>
    [
        () => new HelpRequest(),
        () => new StartRequest(),
        () => new StopRequest(),
        () => new UninstallRequest(),
        () => new ConfigureRequest(),
        () => new ChangeRequest(),
        () => new InstallRequest(),
        () => new SkipDelayRequest(),
        () => new CheckNowRequest(),
        () => new UpdateReadyOrRunningRequest(),
        () => new StartUpdateRequest(),
        () => new GetChannelRequest(),
        () => new SetChannelRequest(),
        () => new GetChannelsRequest(),
        () => new GetChannelsUriRequest(),
        () => new IsAutoUpdateDisabledRequest(),
        () => new QueryInfoRequest(),
        () => new FirstInstallPendingRequest(),
        () => new EngineBusyRequest(),
        () => new GetPlatformStatusRequest(),
        () => new GetInstalledProductsRequest(),
        () => new GetMaxAllowedVersionRequest(),
        () => new CheckForUpdateRequest(),
        () => new TriggerUpdateRequest(),
        () => new SetAutoUpdateDisabledRequest(),
        () => new UpgradeSyncRequest(),
        () => new DescribeChannelRequest(),
    ];
}
