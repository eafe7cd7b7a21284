using UiPath.Connected.Updater.Shared;
using UiPath.Connected.Updater.Shared.GroupPolicy;

namespace UiPath.Connected.Updater.Core.StateManagement
{
    /// <summary>
    /// Effective auto-update setting with its provenance.
    /// </summary>
    /// <param name="Disabled">Whether automatic updates are switched off.</param>
    /// <param name="Source">Where <paramref name="Disabled"/> came from.</param>
    internal readonly record struct AutoUpdateSetting(bool Disabled, AutoUpdateDisabledSource Source)
    {
        /// <summary>
        /// Resolves the setting: a group policy wins, then an explicit configuration value, then
        /// the channel default (<c>lts</c> does not update automatically), then automatic updates on.
        /// </summary>
        public static AutoUpdateSetting Resolve(
            IGroupPolicyService groupPolicyService,
            IConfigurationProvider configurationProvider)
        {
            // Read from any level, managed or local, so a policy outranks everything below.
            var policyValue = groupPolicyService.GetAutoUpdateDisabled();
            if (policyValue.HasValue)
            {
                return new AutoUpdateSetting(policyValue.Value, AutoUpdateDisabledSource.GroupPolicy);
            }

            var configuration = configurationProvider.GetConfiguration();
            // A null configuration and an unset value both fall through to the channel default.
            if (configuration?.AutoUpdateDisabled is { } configuredValue)
            {
                return new AutoUpdateSetting(configuredValue, AutoUpdateDisabledSource.Configuration);
            }

            // The policy channel comes only from managed preferences. A blank value is ignored in
            // favor of the configured channel.
            var policyChannel = groupPolicyService.GetChannel();
            var channel = string.IsNullOrWhiteSpace(policyChannel)
                ? configuration?.ChannelName
                : policyChannel;

            if (Conventions.IsLtsChannel(channel))
            {
                return new AutoUpdateSetting(true, AutoUpdateDisabledSource.ChannelDefault);
            }

            return new AutoUpdateSetting(false, AutoUpdateDisabledSource.Default);
        }
    }
}
