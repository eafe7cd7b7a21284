/*
 * Declares asynchronous platform retrieval that returns a PlatformRetrievalResult.
 */
using UiPath.Connected.Updater.Core.Platform;

namespace UiPath.Connected.Updater.Core.Online;

public interface IUpdateChecker
{
    Task<PlatformRetrievalResult> GetPlatform();
}
