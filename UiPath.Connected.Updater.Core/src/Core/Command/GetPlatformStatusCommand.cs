/*
 * Prints the platform status read from the state reader as JSON, always with exit code 0.
 */
using System;
using System.Threading.Tasks;
using UiPath.Connected.Updater.Client.Commands;
using UiPath.Updater.Core.Microsoft;

namespace UiPath.Connected.Updater.Core.Command
{
    internal class GetPlatformStatusCommand(GetPlatformStatusRequest? request = null) : BaseCommand<GetPlatformStatusRequest>(request)
    {
        protected override Task<CommandResult> ExecuteInternal(IServiceProvider serviceProvider)
        {
            var stateReader = serviceProvider.GetService<IStateReader>();
            var status = stateReader.ReadPlatformStatus();
            // The whole status object is serialized as read; the exit code does not depend on its
            // contents.
            var output = CommandJson.Serialize(status);

            return Task.FromResult(new CommandResult(output, 0));
        }
    }
}
