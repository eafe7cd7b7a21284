/*
 * Answers a query for selected Updater state items. Each bit set in the request flags triggers one
 * state reader call, and the collected results are printed as one JSON object.
 */
using System;
using System.Threading.Tasks;
using UiPath.Connected.Updater.Client.Commands;
using UiPath.Connected.Updater.Shared;
using UiPath.Updater.Core.Microsoft;

namespace UiPath.Connected.Updater.Core.Command
{
    internal class QueryInfoCommand : BaseCommand<QueryInfoRequest>
    {
        public QueryInfoCommand(QueryInfoRequest? request = null) : base(request)
        {
        }

        private UpdaterInfoFlags Flags => Request!.Flags;

        protected override async Task<CommandResult> ExecuteInternal(
            IServiceProvider serviceProvider)
        {
            var flags = Flags;

            // Zero flags, or any bit outside All, is rejected with exit 1 and the number; for
            // example, a request with no bits prints the value 0.
            if (flags == UpdaterInfoFlags.None || (flags & ~UpdaterInfoFlags.All) != 0)
            {
                return new CommandResult($"Invalid {Parameters.Flags} value: {(int)flags}", 1);
            }

            var stateReader = serviceProvider.GetService<IStateReader>();

            // Items whose bit is clear are never read and stay unset in this result.
            var result = new UpdaterQueryResult();

            if ((flags & UpdaterInfoFlags.CurrentChannel) != 0)
            {
                result.CurrentChannel = stateReader.ReadCurrentChannel();
            }

            if ((flags & UpdaterInfoFlags.ChannelsUri) != 0)
            {
                result.ChannelsUri = stateReader.ReadChannelsUri();
            }

            if ((flags & UpdaterInfoFlags.UpdateReadyOrRunning) != 0)
            {
                result.UpdateReadyOrRunning = stateReader.ReadUpdateReadyOrRunning();
            }

            if ((flags & UpdaterInfoFlags.AutoUpdateDisabled) != 0)
            {
                result.AutoUpdateDisabled = stateReader.ReadAutoUpdateDisabled();
            }

            if ((flags & UpdaterInfoFlags.ChannelChangeAllowed) != 0)
            {
                result.ChannelChangeAllowed = stateReader.ReadChannelChangeAllowed();
            }

            // Channels is the only awaited read, and it is done last.
            if ((flags & UpdaterInfoFlags.Channels) != 0)
            {
                result.Channels = await stateReader.ReadChannels();
            }

            var output = CommandJson.Serialize(result);

            // The exit is 0 whatever each read returned, since every item holds its own read
            // result.
            return new CommandResult(output, 0);
        }
    }
}
