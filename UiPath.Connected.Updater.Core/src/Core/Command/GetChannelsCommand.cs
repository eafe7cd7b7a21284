/*
 * Prints the channel list read from the state reader, and reports a failed read through exit code
 * 1 and its error text.
 */
using System;
using System.Threading.Tasks;
using UiPath.Connected.Updater.Client.Commands;
using UiPath.Updater.Core.Microsoft;

namespace UiPath.Connected.Updater.Core.Command
{
    internal class GetChannelsCommand : BaseCommand<GetChannelsRequest>
    {
        public const string ChannelSeparator = "\n";

        public GetChannelsCommand(GetChannelsRequest? request = null) : base(request)
        {
        }

        protected override async Task<CommandResult> ExecuteInternal(IServiceProvider serviceProvider)
        {
            var stateReader = serviceProvider.GetService<IStateReader>();
            // Unlike the single-value getters, this read is awaited and its Ok flag decides the
            // exit code.
            var channelsResult = await stateReader.ReadChannels();

            if (!channelsResult.Ok)
            {
                // A null Error or Value is printed as empty text rather than failing.
                return new CommandResult(channelsResult.Error ?? string.Empty, 1);
            }

            return new CommandResult(channelsResult.Value ?? string.Empty, 0);
        }
    }
}
