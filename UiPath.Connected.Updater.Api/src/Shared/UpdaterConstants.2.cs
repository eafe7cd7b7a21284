/*
 * Command-line verb names, each with a long form and a short alias. They cover the legacy updater
 * commands and the connected-platform status commands. The class also holds the option that passes
 * query flags.
 */
namespace UiPath.Connected.Updater.Shared;

public static class UpdaterConstants
{
    public const string UpdateReadyVerbLong = "update_ready_or_running";
    /// <summary>
    /// Each short alias is built from the initials of its long name; here, urr stands for
    /// update_ready_or_running.
    /// </summary>
    public const string UpdateReadyVerbShort = "urr";
    public const string StartUpdateVerbLong = "start_update";
    public const string StartUpdateVerbShort = "su";
    public const string GetChannelVerbLong = "get_channel";
    public const string GetChannelVerbShort = "gc";
    public const string SetChannelVerbLong = "set_channel";
    public const string SetChannelVerbShort = "sc";
    public const string GetChannelsVerbLong = "get_channels";
    public const string GetChannelsVerbShort = "gcl";
    public const string GetChannelsUriVerbLong = "get_channels_uri";
    public const string GetChannelsUriVerbShort = "gcu";
    public const string IsAutoUpdateDisabledVerbLong = "is_auto_update_disabled";
    public const string IsAutoUpdateDisabledVerbShort = "iaud";

    public const string QueryInfoVerbLong = "query_info";
    public const string QueryInfoVerbShort = "qi";
    /// <summary>
    /// Begins with a hyphen, unlike the verbs, which marks it as an option rather than a command.
    /// </summary>
    public const string QueryInfoFlagsOption = "-flags";

    // Connected-platform (structured status) verbs.
    public const string CheckForUpdateVerbLong = "check_for_update";
    /// <summary>
    /// The structured status verbs follow the same scheme, so cfu stands for check_for_update.
    /// </summary>
    public const string CheckForUpdateVerbShort = "cfu";
    public const string TriggerUpdateVerbLong = "trigger_update";
    public const string TriggerUpdateVerbShort = "tu";
    public const string GetPlatformStatusVerbLong = "get_platform_status";
    public const string GetPlatformStatusVerbShort = "gps";
    public const string GetInstalledProductsVerbLong = "get_installed_products";
    public const string GetInstalledProductsVerbShort = "gip";
    public const string GetMaxAllowedVersionVerbLong = "get_max_allowed_version";
    public const string GetMaxAllowedVersionVerbShort = "gmav";
}
