/*
 * Prints help text through the request's own PrintHelp and returns empty output with exit code 0.
 */
using System;
using System.Threading.Tasks;
using UiPath.Connected.Updater.Client.Commands;

namespace UiPath.Connected.Updater.Core.Command
{
    public class HelpCommand : BaseCommand<HelpRequest>
    {
        public HelpCommand(HelpRequest? request = null) : base(request) { }

        protected override Task<CommandResult> ExecuteInternal(IServiceProvider serviceProvider)
        {
            // The help text goes straight out here, not through the command result.
            Request!.PrintHelp();
            return Task.FromResult(new CommandResult(string.Empty, 0));
        }
    }
}
