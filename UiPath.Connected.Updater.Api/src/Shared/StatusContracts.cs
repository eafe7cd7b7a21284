/*
 * Shared status values: the platform update states, and the lowercase wire strings for the
 * products cache state.
 */
namespace UiPath.Connected.Updater.Shared;

public enum PlatformUpdateStatus
{
    Unknown = 0,
    UpToDateAndHealthy = 1,
    UpdateReadyNotTriggered = 2,
    UpdaterUpdating = 3,
    ProductDownloadingOrUpdating = 4,
    Error = 5,
    NoPlatformInstalled = 6
}

/// <summary>
/// Wire strings of the installed-products cache state.
/// </summary>
public static class ProductsCacheStates
{
    public const string Ok = "ok";
    public const string Missing = "missing";
    public const string Unreadable = "unreadable";
}
