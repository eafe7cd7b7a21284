namespace UiPath.Connected.Updater.Shared.GroupPolicy;

// The device-wide managed preferences files (system-scoped and user-scoped)
// are Apple's closest equivalent to Windows' HKLM or HKCU registry.
internal static class PolicyValueNames
{
    public const string Channel = "Channel";
    public const string DownloadRootLocation = "DownloadRootLocation";
    public const string MaxPostponeDays = "MaxPostponeDays";
    public const string MaxAllowedVersion = "MaxAllowedVersion";
    public const string AutoUpdateDisabled = "AutoUpdateDisabled";
    public const string InstallMode = "InstallMode";
    public const string TelemetryDisabled = "TelemetryDisabled";
    public const string InstallProducts = "InstallProducts";

    /// <summary>
    /// Only the keys listed here are read by GroupPolicyService; those in MacOsOnly have no getter
    /// in it.
    /// </summary>
    public static readonly string[] All =
    [
        Channel, DownloadRootLocation, MaxPostponeDays, MaxAllowedVersion, AutoUpdateDisabled,
    ];

    // Preferences that have no Windows policy equivalent yet.
    public static readonly string[] MacOsOnly = [InstallMode, TelemetryDisabled, InstallProducts];
}
