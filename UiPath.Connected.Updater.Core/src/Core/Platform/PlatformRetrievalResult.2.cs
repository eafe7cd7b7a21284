/*
 * Pairs an optional platform with a PlatformRetrievalError: Success sets Error to None, while
 * Failure leaves Platform null.
 */
namespace UiPath.Connected.Updater.Core.Platform;

public class PlatformRetrievalResult
{
    public IPlatform? Platform { get; set; }
    public PlatformRetrievalError Error { get; set; } = PlatformRetrievalError.None;

    public static PlatformRetrievalResult Success(IPlatform platform)
        => new() { Platform = platform, Error = PlatformRetrievalError.None };

    public static PlatformRetrievalResult Failure(PlatformRetrievalError error)
        => new() { Platform = null, Error = error };
}
