/*
 * Prints the highest allowed version read from the state reader, always with exit code 0.
 */
using System;
using System.Threading.Tasks;
using UiPath.Connected.Updater.Client.Commands;
using UiPath.Updater.Core.Microsoft;

namespace UiPath.Connected.Updater.Core.Command
{
    internal class GetMaxAllowedVersionCommand : BaseCommand<GetMaxAllowedVersionRequest>
    {
        public GetMaxAllowedVersionCommand(GetMaxAllowedVersionRequest? request = null) : base(request)
        {
        }

        protected override Task<CommandResult> ExecuteInternal(IServiceProvider serviceProvider)
        {
            var stateReader = serviceProvider.GetService<IStateReader>();
            var maxAllowedVersion = stateReader.ReadMaxAllowedVersion();

            // A missing value is not an error here: a null Value prints as empty output and the
            // exit code stays 0.
            return Task.FromResult(new CommandResult(maxAllowedVersion.Value ?? string.Empty, 0));
        }
    }
}
