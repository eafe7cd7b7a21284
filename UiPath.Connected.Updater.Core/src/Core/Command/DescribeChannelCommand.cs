/*
 * Answers a describe_channel request. It checks for a channel name and a well-formed channels URL,
 * then asks a describer built on the online client for that channel's details. It prints the
 * payload as JSON.
 */
using System;
using System.Threading.Tasks;
using UiPath.Connected.Updater.Client.Commands;
using UiPath.Connected.Updater.Core.Online;
using UiPath.Connected.Updater.Shared;
using UiPath.Connected.Updater.Shared.Online;
using UiPath.Updater.Core.Microsoft;

namespace UiPath.Connected.Updater.Core.Command
{
    internal class DescribeChannelCommand : BaseCommand<DescribeChannelRequest>
    {
        public DescribeChannelCommand(DescribeChannelRequest? request = null) : base(request)
        {
        }

        protected override async Task<CommandResult> ExecuteInternal(IServiceProvider serviceProvider)
        {
            // IsValid is tested first, so the URL rule only runs on a request that passed it.
            // Either failure returns exit 1 before any online call is made.
            if (!IsValid || !ChannelFeedRules.IsWellFormedChannelsUrl(Request.ChannelsUrl))
            {
                return new CommandResult("describe_channel needs -channel and a well-formed -channelsUrl", 1);
            }

            ChannelDetailsPayload payload = await new ChannelDescriber(serviceProvider.GetService<IOnlineClient>())
                .DescribeAsync(Request.ChannelName, Request.ChannelsUrl).ConfigureAwait(false);

            System.Diagnostics.Activity.Current?.SetTag("Channel", Request.ChannelName);
            // A channel that could not be described still ends with exit 0; the payload's Ok flag
            // and this tag carry that outcome.
            System.Diagnostics.Activity.Current?.SetTag("Outcome", payload.Ok ? "ok" : "unavailable");

            return new CommandResult(CommandJson.Serialize(payload), 0);
        }
    }
}
