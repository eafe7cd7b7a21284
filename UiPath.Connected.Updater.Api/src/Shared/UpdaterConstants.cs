/*
 * Verb names for updater requests, each given as a long name with a short alias, plus two
 * dash-prefixed option names. A bit-flag enum selects which parts of a query_info response are
 * wanted. Because every member is a distinct bit, any subset can be combined with bitwise OR.
 */
using System;
using System.Security.Principal;

namespace UiPath.Connected.Updater.Shared
{
    /// <summary>
    /// The class is static and holds only const strings, so each value is compiled into the calling
    /// code, and callers must be rebuilt when a value changes.
    /// </summary>
    static public class UpdaterConstants
    {    
        // UpdateReady means (ApplicationUpdatesAvailable || !AllProductsUpToDate)
        public const string UpdateReadyVerbLong = "update_ready_or_running";
        /// <summary>
        /// Each ...VerbShort alias pairs with the ...VerbLong declared just before it.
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
        public const string SetAutoUpdateDisabledVerbLong = "set_auto_update_disabled";
        public const string SetAutoUpdateDisabledVerbShort = "saud";
        public const string QueryInfoVerbLong = "query_info";
        public const string QueryInfoVerbShort = "qi";
        /// <summary>
        /// Unlike the verbs, option names start with a dash.
        /// </summary>
        public const string QueryInfoFlagsOption = "-flags";
        public const string CheckForUpdateVerbLong = "check_for_update";
        public const string CheckForUpdateVerbShort = "cfu";
        public const string TriggerUpdateVerbLong = "trigger_update";
        public const string TriggerUpdateVerbShort = "tu";
        public const string GetPlatformStatusVerbLong = "get_platform_status";
        public const string GetPlatformStatusVerbShort = "gps";
        /// <summary>
        /// IPC verb for the cluster-backed view of locally-installed products. Argument-free.
        /// Response message body is a flat JSON array of product names.
        /// </summary>
        public const string GetInstalledProductsVerbLong = "get_installed_products";
        public const string GetInstalledProductsVerbShort = "gip";

        public const string GetMaxAllowedVersionVerbLong = "get_max_allowed_version";
        public const string GetMaxAllowedVersionVerbShort = "gmav";

        public const string DescribeChannelVerbLong = "describe_channel";
        public const string DescribeChannelVerbShort = "dch";

        // UpdaterInfoClient option
        public const string ChannelsUrlOption = "-channelsUrl";
    }

    /// <summary>
    /// Flags mask and helpers for partial <c>query_info</c> responses (and consumers such as
    /// <c>UpdaterInfoClient</c> with <c>UpdaterInfoClient.RequestedInfo</c>).
    /// </summary>
    [Flags]
    public enum UpdaterInfoFlags
    {
        /// <summary>
        /// None is zero, so a None mask requests nothing, and HasFlag(None) returns true for every
        /// value.
        /// </summary>
        None = 0,
        /// <summary>
        /// The members are distinct single bits: CurrentChannel 1, Channels 2, ChannelsUri 4,
        /// UpdateReadyOrRunning 8, AutoUpdateDisabled 16, ChannelChangeAllowed 32.
        /// </summary>
        CurrentChannel = 1 << 0,
        Channels = 1 << 1,
        ChannelsUri = 1 << 2,
        UpdateReadyOrRunning = 1 << 3,
        AutoUpdateDisabled = 1 << 4,
        ChannelChangeAllowed = 1 << 5,
        /// <summary>
        /// All is the OR of the six bits, 1+2+4+8+16+32 = 63. A new flag must also be added here,
        /// or a request for All will not include it.
        /// </summary>
        All = CurrentChannel
              | Channels
              | ChannelsUri
              | UpdateReadyOrRunning
              | AutoUpdateDisabled
              | ChannelChangeAllowed,
    }
}
