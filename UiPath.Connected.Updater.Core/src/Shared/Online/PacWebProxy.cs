using System.Net;

namespace UiPath.Connected.Updater.Shared.Online;

/// <summary>
/// A proxy chosen per destination by a PAC script, evaluated by WinHTTP. A destination the script sends
/// direct, or one it cannot be evaluated for, is not proxied.
/// </summary>
internal sealed class PacWebProxy : IWebProxy, IDisposable
{
    private readonly string _scriptAddress;
    private readonly IWinHttpHelper _winHttpHelper;
    private SafeInternetHandle _session;

    public PacWebProxy(string scriptAddress, IWinHttpHelper winHttpHelper)
    {
        _scriptAddress = scriptAddress;
        _winHttpHelper = winHttpHelper;
    }

    public ICredentials Credentials { get; set; }

    /// <summary>
    /// True with a null proxy when the script sends the destination direct; false when it could not be evaluated.
    /// </summary>
    public bool TryGetProxy(Uri destination, out Uri proxy)
    {
        proxy = null;
        _session ??= WinHttpWin32.WinHttpOpen(null, WinHttpWin32.AccessType.NoProxy, null, null, 0);
        if (!_winHttpHelper.TryGetProxyForUrl(_session, destination.AbsoluteUri, _scriptAddress, out var proxyList))
        {
            return false;
        }

        // The list is "host:port" entries separated by ';' or white space; the first one is used.
        var first = proxyList?.Split([';', ' ', '\t'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        if (first is not null)
        {
            proxy = new Uri(first.Contains("://") ? first : "http://" + first);
        }
        return true;
    }

    public Uri GetProxy(Uri destination) => TryGetProxy(destination, out var proxy) && proxy is not null ? proxy : destination;

    public bool IsBypassed(Uri host) => !TryGetProxy(host, out var proxy) || proxy is null;

    public void Dispose() => _session?.Dispose();
}
