using Microsoft.Win32.SafeHandles;

namespace UiPath.Connected.Updater.Shared.Online;

/// <summary>
/// A WinHTTP session handle (HINTERNET), closed with WinHttpCloseHandle.
/// </summary>
internal sealed class SafeInternetHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    public SafeInternetHandle() : base(true)
    {
    }

    protected override bool ReleaseHandle() => WinHttpWin32.WinHttpCloseHandle(handle);
}
