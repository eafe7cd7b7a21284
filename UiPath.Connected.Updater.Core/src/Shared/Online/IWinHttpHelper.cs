/*
 * Declares resolving a proxy list for a destination from a proxy script location, with a bool
 * reporting success.
 */
namespace UiPath.Connected.Updater.Shared.Online;

internal interface IWinHttpHelper
{
    bool TryGetProxyForUrl(SafeInternetHandle session, string destination, string scriptLocation, out string proxyList);
}
