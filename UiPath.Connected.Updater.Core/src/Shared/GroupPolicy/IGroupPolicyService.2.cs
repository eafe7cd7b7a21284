namespace UiPath.Connected.Updater.Shared.GroupPolicy;

public interface IGroupPolicyService
{
    /// <summary>
    /// Null means the policy is not set, which differs from an empty value.
    /// </summary>
    string? GetChannel();
    string? GetDownloadRootLocation();

    /// <summary>
    /// Gets the MaxPostponeDays policy value, or null if the policy is not configured.
    /// </summary>
    int? GetMaxPostponeDays();

    /// <summary>
    /// Gets the MaxAllowedVersion policy value, or null if the policy is not configured.
    /// </summary>
    string? GetMaxAllowedVersion();

    /// <summary>
    /// Gets the AutoUpdateDisabled policy value, or null if the policy is not configured.
    /// </summary>
    bool? GetAutoUpdateDisabled();
}
