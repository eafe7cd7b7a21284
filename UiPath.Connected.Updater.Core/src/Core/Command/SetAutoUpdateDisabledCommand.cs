/*
 * Changes the stored auto-update setting from a true or false argument and echoes the new value. A
 * bad argument, a Group Policy that fixes the setting, an unconfigured Updater or a failed write
 * each end with exit 1. The command is overridden as exclusive and as allowed in a change session.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using UiPath.Connected.Updater.Client.Commands;
using UiPath.Connected.Updater.Core.StateManagement;
using UiPath.Connected.Updater.Shared.GroupPolicy;
using UiPath.Updater.Core.Microsoft;

namespace UiPath.Connected.Updater.Core.Command
{
    internal class SetAutoUpdateDisabledCommand : BaseCommand<SetAutoUpdateDisabledRequest>
    {
        public SetAutoUpdateDisabledCommand(SetAutoUpdateDisabledRequest? request = null) : base(request) { }

        public override bool IsExclusive => true;

        public override bool AllowedInChangeSession => true;

        private string? Value => Request!.Value;

        protected override Task<CommandResult> ExecuteInternal(IServiceProvider serviceProvider)
        {
            return Task.FromResult(Run(serviceProvider));
        }

        /// <summary>
        /// Rejected while Group Policy governs auto-update.
        /// </summary>
        private CommandResult Run(IServiceProvider serviceProvider)
        {
            // bool.TryParse takes "true" or "false" in any letter case; null, empty or text like
            // "1" fail here.
            if (!bool.TryParse(Value, out var disabled))
            {
                return new CommandResult(
                    $"Missing or invalid {Parameters.Value} argument (expected true or false)", 1);
            }

            // Tags are set before the policy check, so rejected attempts are tagged too.
            Activity.Current?.SetTag("AutoUpdateDisabled", disabled);
            Activity.Current?.SetTag("CallerId", CallerId);

            var groupPolicyService = serviceProvider.GetService<IGroupPolicyService>();
            var policy = groupPolicyService.GetAutoUpdateDisabled();
            // Any policy value blocks the change, not just a conflicting one; a policy of true is
            // reported as 'disabled'.
            if (policy.HasValue)
            {
                var enforced = policy.Value ? "disabled" : "enabled";
                Trace.WriteLine($"Auto-update change rejected: Group Policy enforces auto-update {enforced}");
                return new CommandResult($"Auto-update is locked to '{enforced}' by Group Policy and cannot be changed.", 1);
            }

            var configurationProvider = serviceProvider.GetService<IConfigurationProvider>();
            // The lambda yields null for an unconfigured Updater, and a null result from Update is
            // reported as not configured. A persistence failure is traced and returned with exit
            // 1.
            try
            {
                // Only a configured Updater is changed.
                var configuration = configurationProvider.Update(current => current.IsConfigured
                    ? current with { AutoUpdateDisabled = disabled }
                    : null);

                if (configuration is null)
                {
                    return new CommandResult("Updater is not configured. Run the Configure command first.", 1);
                }
            }
            catch (ConfigurationPersistenceException e)
            {
                Trace.TraceError($"Auto-update setting not persisted: {e.Message}");
                return new CommandResult($"Auto-update setting not persisted: {e.Message}", 1);
            }

            // The echo is normalized, so an argument of "TRUE" prints "true".
            return new CommandResult(disabled ? "true" : "false", 0);
        }
    }
}
