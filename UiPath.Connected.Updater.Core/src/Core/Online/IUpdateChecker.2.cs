/*
 * Declares fetching a platform, returned as a PlatformRetrievalResult.
 */
using UiPath.Connected.Updater.Core.Platform;
using System.Threading.Tasks;

namespace UiPath.Connected.Updater.Core.Online;

public interface IUpdateChecker
{
    Task<PlatformRetrievalResult> GetPlatform();
}
