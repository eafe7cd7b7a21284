namespace UiPath.Connected.Updater.Shared.GroupPolicy;

/// <summary>
/// Provides access to group policy configuration settings.
/// </summary>
public interface IGroupPolicyService
{
    /// <summary>
    /// Gets the channel configured via group policy.
    /// </summary>
    /// <returns>The channel name, or null if not configured.</returns>
    string? GetChannel();

    /// <summary>
    /// Gets the download root location configured via group policy.
    /// </summary>
    /// <returns>The download root location path or URL, or null if not configured.</returns>
    string? GetDownloadRootLocation();
    /// <summary>
    /// Returns null when the policy is not configured, like the other getters here.
    /// </summary>
    int? GetMaxPostponeDays();

    /// <summary>
    /// Returns null when no version cap is configured.
    /// </summary>
    string? GetMaxAllowedVersion();

    /// <summary>
    /// Gets the AutoUpdateDisabled value configured via group policy.
    /// </summary>
    /// <returns>True if auto-update is disabled, false if auto-update is enabled, null if not configured.</returns>
    bool? GetAutoUpdateDisabled();
}
