/*
 * Records which source decided the auto-update-disabled setting: default, group policy,
 * configuration or channel default.
 */
namespace UiPath.Connected.Updater.Core.StateManagement;

internal enum AutoUpdateDisabledSource
{
    Default,
    GroupPolicy,
    Configuration,
    ChannelDefault
}
