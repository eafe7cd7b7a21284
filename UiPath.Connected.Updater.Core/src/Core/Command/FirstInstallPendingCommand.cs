/*
 * Reports through the exit code alone, with empty output, whether the state reader says a first
 * install is still pending.
 */
using System;
using System.Threading.Tasks;
using UiPath.Connected.Updater.Client.Commands;
using UiPath.Updater.Core.Microsoft;

namespace UiPath.Connected.Updater.Core.Command
{
    internal class FirstInstallPendingCommand : BaseCommand<FirstInstallPendingRequest>
    {
        public FirstInstallPendingCommand(FirstInstallPendingRequest? request = null) : base(request)
        {
        }

        protected override Task<CommandResult> ExecuteInternal(IServiceProvider serviceProvider)
        {
            var result = serviceProvider.GetService<IStateReader>().ReadFirstInstallPending();
            // Only an Ok read whose text parses as true yields 82; anything else, including a
            // failed read, yields 0.
            var pending = result.Ok && bool.TryParse(result.Value, out var value) && value;

            return Task.FromResult(new CommandResult(string.Empty, pending ? 82 : 0));
        }
    }
}
