/*
 * Prints the current channel name read from the state reader, always with exit code 0.
 */
using System;
using System.Threading.Tasks;
using UiPath.Connected.Updater.Client.Commands;
using UiPath.Updater.Core.Microsoft;

namespace UiPath.Connected.Updater.Core.Command
{
    internal class GetChannelCommand : BaseCommand<GetChannelRequest>
    {
        public GetChannelCommand(GetChannelRequest? request = null) : base(request)
        {
        }

        protected override Task<CommandResult> ExecuteInternal(IServiceProvider serviceProvider)
        {
            var stateReader = serviceProvider.GetService<IStateReader>();
            var currentChannel = stateReader.ReadCurrentChannel();

            // Ok is not consulted here: a read with a null Value prints empty output and still
            // exits with 0.
            return Task.FromResult(new CommandResult(currentChannel.Value ?? string.Empty, 0));
        }
    }
}
