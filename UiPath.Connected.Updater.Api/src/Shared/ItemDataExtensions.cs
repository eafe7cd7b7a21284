using System.Linq;

namespace UiPath.Connected.Updater.Shared
{
    /// <summary>
    /// Exit codes are read by other processes, so existing members keep their numbers.
    /// </summary>
    public enum ExitCodes
    {
        /// <summary>
        /// Zero is success; every non-zero value carries an error or a specific status.
        /// </summary>
        OK = 0,
        ERROR = 1,
        ERROR_WINDOWS_SERVICE_NOT_RUNNING = 2,
        /// <summary>
        /// The busy codes 32 and 34 and the updater-update code 48 sit apart from the general
        /// failures 1 and 2.
        /// </summary>
        ENGINE_BUSY = 32,
        ENGINE_BUSY_INSTALL = 34,
        UPDATE_UPDATER = 48,
        /// <summary>
        /// STATUS_ members form the contiguous block 64 to 72, separate from the general and busy
        /// codes below it.
        /// </summary>
        STATUS_ERROR = 64,
        STATUS_NO_PLATFORM_INSTALLED = 65,
        STATUS_NO_PLATFORM_AVAILABLE = 66,
        STATUS_PLATFORM_NOT_READY = 67,
        STATUS_UPDATE_READY_OR_RUNNING = 68,
        STATUS_SIGNATURE_VALIDATION_FAILED = 69,
        STATUS_AUTO_UPDATE_DISABLED = 70,
        STATUS_UP_TO_DATE = 71,
        STATUS_UPDATE_DISALLOWED_BY_POLICY = 72,
    }

    /// <summary>
    /// Platform-level health verdict surfaced in the <c>get_platform_status</c> response
    /// and mirrored in <c>platform-startup.json</c>. Consumers (Robot
    /// VirtualMachineController, Maestro agent wrappers) check this enum
    /// before polling for the ConnectedClient listener — they should fail fast with
    /// a clear message when no platform is installed, rather than polling until
    /// <c>maximumConsumedTime</c> expires.
    ///
    /// <para>
    /// Keep in sync with <c>PlatformUpdateStatus</c> in the Maestro wire spec.
    /// The enum is stringified on the wire — renaming a member is a breaking
    /// protocol change.
    /// </para>
    /// </summary>
    public enum PlatformUpdateStatus
    {
        /// <summary>Legacy payload, unknown producer, or status not populated. Consumers must treat the rest of the response as opaque.</summary>
        Unknown,

        /// <summary>Machine bootstrap succeeded, products installed, ConnectedClient listening.</summary>
        UpToDateAndHealthy,

        /// <summary>Desired products differ from installed; platform in auto-update mode; no trigger firing this cycle (engine just triggered, install in progress).</summary>
        UpdateReadyNotTriggered,

        /// <summary>Engine itself is updating; Product Installer is relaunching. Wait briefly and re-read.</summary>
        UpdaterUpdating,

        /// <summary>Product downloads or unpacks in progress.</summary>
        ProductDownloadingOrUpdating,

        /// <summary>Bootstrap or install error; see the <c>Error</c> field.</summary>
        Error,

        /// <summary>
        /// Engine dormant — prepared product cache does not contain PlatformInstaller.
        /// No <c>install_product</c> has been issued yet (Maestro still awaiting the
        /// long-poll timeout, or PIS never dispatched). Distinguishable from
        /// <see cref="UpdaterUpdating"/> (cache has it but current version's Uninstaller
        /// is on disk) and <see cref="UpToDateAndHealthy"/>.
        /// </summary>
        NoPlatformInstalled,
    }

    /// <summary>
    /// Lowercase stable wire tags for <c>ProductsCacheState</c>. Lowercase convention
    /// matches the existing <c>PlatformUpdateStatus</c> tags ("up_to_date_and_healthy",
    /// "product_downloading_or_updating", etc.) — all new platform enums on the
    /// IPC/DR surface use lowercase, snake_case tags.
    ///
    /// Direction of consumption: the constants are readers of what C++ emits. C++ owns
    /// the mapping (see <c>UiPath_Connected_ProductsCacheState_stringify</c> in
    /// <c>PlatformState.cpp</c>) and is the single source of truth for new values. Adding
    /// a value requires updating both C++ and this file together; old consumers that can't
    /// recognize the new tag fall through to <see cref="string.Empty"/> per the
    /// consumer-tolerance policy in client-product-DR.md §2.11.
    /// </summary>
    public static class ProductsCacheStates
    {
        /// <summary>
        /// Only the three concrete ProductsCacheState members have tags. There is no constant for
        /// Unknown, and each tag is the member name in lowercase.
        /// </summary>
        public const string Ok = "ok";
        public const string Missing = "missing";
        public const string Unreadable = "unreadable";
    }
}
