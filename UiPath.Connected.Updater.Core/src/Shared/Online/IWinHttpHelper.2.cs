/*
 * Declares looking up the proxy for a destination, given a session handle and script location.
 */
using System;
using System.Runtime.InteropServices;

namespace UiPath.Connected.Updater.Shared.Online;
internal interface IWinHttpHelper
{
    string GetProxyForUrl(SafeInternetHandle session, string destination, string scriptLocation);
}
