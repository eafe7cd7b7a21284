using UiPath.Connected.Updater.Shared;

namespace UiPath.Connected.Updater.Api;

/// <summary>
/// The platform status result.
/// </summary>
public sealed class PlatformStatusResult
{
    /// <summary>
    /// The platform update status.
    /// </summary>
    public PlatformUpdateStatus Status { get; init; }

    /// <summary>
    /// The platform error, if any.
    /// </summary>
    public string? ErrorCode { get; init; }

    /// <summary>
    /// The platform error text, if any.
    /// </summary>
    public string? ErrorText { get; init; }

    /// <summary>
    /// The version of the platform that is currently installed.
    /// </summary>
    public string? CurrentPlatformVersion { get; init; }

    /// <summary>
    /// The version of the platform being installed, updated, etc.
    /// </summary>
    public string? TargetPlatformVersion { get; init; }
}
