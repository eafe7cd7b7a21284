using System;
using System.Runtime.InteropServices;

namespace UiPath.Connected.Updater.Shared.Online;

/// <summary>
/// Minimal P/Invoke boundary for WinHTTP.</summary>
#pragma warning disable CA1401 // P/Invokes should not be visible
internal static class WinHttpWin32
{
    private const string WINHTTP = "winhttp.dll";

    /// <summary>
    /// Field order and sizes must match the native struct exactly; the reserved fields keep the
    /// layout even though they are unused.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct WINHTTP_AUTOPROXY_OPTIONS
    {
        public AutoProxyFlags Flags;
        public AutoDetectType AutoDetectFlags;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string AutoConfigUrl;
        private readonly IntPtr lpvReserved;
        private int dwReserved;
        /// <summary>
        /// Default marshalling sends this bool as a 4-byte Win32 BOOL, which the native layout
        /// expects.
        /// </summary>
        public bool AutoLogonIfChallenged;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct WINHTTP_PROXY_INFO
    {
        public AccessType AccessType;
        /// <summary>
        /// Native strings owned by WinHTTP; they must be read with Marshal.PtrToStringUni and
        /// released with GlobalFree.
        /// </summary>
        public IntPtr Proxy;
        public IntPtr ProxyBypass;
    }

    internal enum AccessType
    {
        /// <summary>
        /// Values match the WinHTTP access-type constants and must not be renumbered.
        /// </summary>
        DefaultProxy = 0,
        NoProxy = 1,
        NamedProxy = 3
    }

    [Flags]
    internal enum AutoDetectType
    {
        None = 0x00000000,
        Dhcp = 0x00000001,
        DnsA = 0x00000002
    }

    [Flags]
    internal enum AutoProxyFlags
    {
        /// <summary>
        /// Flag values match the WinHTTP AUTOPROXY constants; AutoDetect and AutoProxyConfigUrl can
        /// be combined.
        /// </summary>
        AutoDetect = 1,
        AutoProxyConfigUrl = 2,
        RunInProcess = 65536,
        RunOutProcessOnly = 131072
    }

    /// <summary>
    /// The handle comes back wrapped so it is closed through WinHttpCloseHandle even if the caller
    /// throws.
    /// </summary>
    [DllImport(WINHTTP, SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern SafeInternetHandle WinHttpOpen(string userAgent, AccessType accessType,
        string proxyName, string proxyBypass, int dwFlags);

    [DllImport(WINHTTP, SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern bool WinHttpCloseHandle(IntPtr httpSession);

    /// <summary>
    /// On false, Marshal.GetLastWin32Error gives the reason, such as no PAC script being found.
    /// </summary>
    [DllImport(WINHTTP, SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern bool WinHttpGetProxyForUrl(SafeInternetHandle session, string url,
        [In] ref WINHTTP_AUTOPROXY_OPTIONS autoProxyOptions, out WINHTTP_PROXY_INFO proxyInfo);
}
#pragma warning restore CA1401
