/*
 * Reports the engine's busy flag from the state reader through the exit code alone, with empty
 * output.
 */
using System;
using System.Threading.Tasks;
using UiPath.Connected.Updater.Client.Commands;
using UiPath.Connected.Updater.Core.Engine;
using UiPath.Updater.Core.Microsoft;

namespace UiPath.Connected.Updater.Core.Command
{
    internal class EngineBusyCommand : BaseCommand<EngineBusyRequest>
    {
        public EngineBusyCommand(EngineBusyRequest? request = null) : base(request)
        {
        }

        protected override Task<CommandResult> ExecuteInternal(IServiceProvider serviceProvider)
        {
            var stateReader = serviceProvider.GetService<IStateReader>();
            var engineBusy = stateReader.ReadEngineBusy();

            // A failed read, unparsable text or "false" all count as idle and give 0; only text
            // parsing as true gives 83.
            var busy = engineBusy.Ok && bool.TryParse(engineBusy.Value, out var value) && value;

            return Task.FromResult(new CommandResult(string.Empty, busy ? 83 : 0));
        }
    }
}
