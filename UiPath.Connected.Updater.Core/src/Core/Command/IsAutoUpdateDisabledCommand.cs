/*
 * Reports whether auto-update is disabled through the exit code alone, with empty output: it reads
 * the stored setting through the state reader from the service provider, then maps a stored true
 * to ExitCodes.AutoUpdateDisabled and anything else to ExitCodes.Success.
 */
using System;
using System.Threading.Tasks;
using UiPath.Connected.Updater.Client.Commands;
using UiPath.Connected.Updater.Shared;
using UiPath.Updater.Core.Microsoft;

namespace UiPath.Connected.Updater.Core.Command
{
    internal class IsAutoUpdateDisabledCommand : BaseCommand<IsAutoUpdateDisabledRequest>
    {
        public IsAutoUpdateDisabledCommand(IsAutoUpdateDisabledRequest? request = null) : base(request)
        {
        }

        protected override Task<CommandResult> ExecuteInternal(IServiceProvider serviceProvider)
        {
            var stateReader = serviceProvider.GetService<IStateReader>();
            var autoUpdateDisabled = stateReader.ReadAutoUpdateDisabled();
            // Only a successful read that parses to true counts as disabled. Read errors and
            // unparsable values report Success.
            var disabled = autoUpdateDisabled.Ok && bool.TryParse(autoUpdateDisabled.Value, out var value) && value;
            var statusCode = disabled ? ExitCodes.AutoUpdateDisabled : ExitCodes.Success;

            // The enum is cast to int because CommandResult takes a numeric exit code, as other
            // commands pass 0 or 83; the output text stays empty in both cases.
            return Task.FromResult(new CommandResult(string.Empty, (int)statusCode));
        }
    }
}
