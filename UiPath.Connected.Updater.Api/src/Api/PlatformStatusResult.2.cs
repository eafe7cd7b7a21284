using UiPath.Connected.Updater.Shared;

namespace UiPath.Connected.Updater.Api;

/// <summary>
/// In-process projection of the Zeus <c>get_platform_status</c> probe payload.
/// </summary>
public sealed class PlatformStatusResult
{
    /// <summary>
    /// Defaults to the enum's zero value when nothing is assigned.
    /// </summary>
    public PlatformUpdateStatus Status { get; init; }
    public string? ErrorCode { get; init; }
    public string? ErrorText { get; init; }
    public string? CurrentPlatformVersion { get; init; }
    public string? TargetPlatformVersion { get; init; }
}
