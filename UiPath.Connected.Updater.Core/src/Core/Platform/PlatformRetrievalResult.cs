/*
 * Pairs an optional platform with an error code. Success sets Error to None even when the platform
 * is null, so callers must check Error, not Platform, to detect a failure; Failure always leaves
 * Platform null.
 */
namespace UiPath.Connected.Updater.Core.Platform;

/// <summary>
/// Represents the result of retrieving a platform, including potential errors
/// </summary>
public class PlatformRetrievalResult
{
    public IPlatform? Platform { get; set; }
    public PlatformRetrievalError Error { get; set; }

    public static PlatformRetrievalResult Success(IPlatform? platform)
        => new PlatformRetrievalResult
        {
            Platform = platform,
            Error = PlatformRetrievalError.None
        };

    public static PlatformRetrievalResult Failure(PlatformRetrievalError error)
        => new PlatformRetrievalResult
        {
            Platform = null,
            Error = error
        };
}
