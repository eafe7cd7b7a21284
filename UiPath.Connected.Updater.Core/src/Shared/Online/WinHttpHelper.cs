using System.Runtime.InteropServices;

namespace UiPath.Connected.Updater.Shared.Online;

/// <summary>
/// Evaluates a PAC script for a destination through WinHTTP (Windows only).
/// </summary>
internal sealed class WinHttpHelper : IWinHttpHelper
{
    public bool TryGetProxyForUrl(SafeInternetHandle session, string destination, string scriptLocation, out string proxyList)
    {
        proxyList = null;
        var options = new WinHttpWin32.WINHTTP_AUTOPROXY_OPTIONS
        {
            Flags = WinHttpWin32.AutoProxyFlags.AutoProxyConfigUrl,
            AutoConfigUrl = scriptLocation,
            AutoLogonIfChallenged = true
        };
        if (!WinHttpWin32.WinHttpGetProxyForUrl(session, destination, ref options, out var proxyInfo))
        {
            return false;
        }

        // WinHTTP owns both strings until they are freed here.
        try
        {
            proxyList = proxyInfo.AccessType == WinHttpWin32.AccessType.NamedProxy ? Marshal.PtrToStringUni(proxyInfo.Proxy) : null;
            return true;
        }
        finally
        {
            Marshal.FreeHGlobal(proxyInfo.Proxy);
            Marshal.FreeHGlobal(proxyInfo.ProxyBypass);
        }
    }
}
