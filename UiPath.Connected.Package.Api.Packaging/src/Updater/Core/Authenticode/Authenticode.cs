/*
 * Asks the Windows trust provider, through WinVerifyTrust in wintrust.dll, whether a file's
 * signature verifies. IsSignedAndTrusted copies the path into CoTaskMem and marshals the file-info
 * struct into an HGlobal block that WINTRUST_DATA points at. It then makes a verify call and a
 * close call on the same data, and frees both blocks. The offline choice is fixed at construction
 * and only changes the provider flags.
 */
using System.Runtime.InteropServices;

namespace UiPath.Connected.Updater.Core.Authenticode;

public class Authenticode : IAuthenticode
{
    private readonly bool _offline;

    public Authenticode(bool offline = false)
    {
        _offline = offline;
    }

    public bool IsSignedAndTrusted(string filePath)
    {
        Guid action = new(0xaac56b, 0xcd44, 0x11d0, 0x8c, 0xc2, 0x0, 0xc0, 0x4f, 0xc2, 0x95, 0xee);
        var fileInfo = new WINTRUST_FILE_INFO(filePath);
        var wvtData = new WINTRUST_DATA(fileInfo, ComputeProvFlags(_offline));
        // Only this verify result decides the answer: zero gives true, any other value gives
        // false.
        var result = WinVerifyTrust(IntPtr.Zero, ref action, ref wvtData);
        // The close call on the same data releases the state the verify call left in
        // hWVTStateData; its return value is ignored.
        wvtData.dwStateAction = WTD_STATEACTION_CLOSE;
        WinVerifyTrust(IntPtr.Zero, ref action, ref wvtData);
        // Freed only after both calls, since each call reads the file info through pFile; the path
        // is freed once here because the HGlobal copy holds the same pointer, not a second copy of
        // the string.
        Marshal.FreeHGlobal(wvtData.pFile);
        Marshal.FreeCoTaskMem(fileInfo.pcwszFilePath);
        return result == 0;
    }

    /// <summary>
    /// True yields the cache-only retrieval flag; false yields no provider flags at all.
    /// </summary>
    internal static uint ComputeProvFlags(bool offlineRevocation)
    {
        return offlineRevocation ? WTD_CACHE_ONLY_URL_RETRIEVAL : 0u;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern int WinVerifyTrust(
        IntPtr hwnd,
        ref Guid pgActionID,
        ref WINTRUST_DATA pWVTData
    );

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        public IntPtr pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;

        public WINTRUST_FILE_INFO(string path)
        {
            cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
            pcwszFilePath = Marshal.StringToCoTaskMemUni(path);
            hFile = IntPtr.Zero;
            pgKnownSubject = IntPtr.Zero;
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;

        /// <summary>
        /// Every verify runs with no UI, checks revocation across the whole chain and selects the
        /// file member of the union.
        /// </summary>
        public WINTRUST_DATA(WINTRUST_FILE_INFO fileInfo, uint provFlags)
        {
            cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
            pPolicyCallbackData = IntPtr.Zero;
            pSIPClientData = IntPtr.Zero;
            dwUIChoice = WTD_UI_NONE;
            fdwRevocationChecks = WTD_REVOKE_WHOLECHAIN;
            dwUnionChoice = WTD_CHOICE_FILE;
            pFile = Marshal.AllocHGlobal(Marshal.SizeOf(fileInfo));
            Marshal.StructureToPtr(fileInfo, pFile, false);
            dwStateAction = WTD_STATEACTION_VERIFY;
            hWVTStateData = IntPtr.Zero;
            pwszURLReference = IntPtr.Zero;
            dwProvFlags = provFlags;
            dwUIContext = 0u;
        }
    }

    private const uint WTD_UI_NONE = 2;
    private const uint WTD_REVOKE_WHOLECHAIN = 1;
    private const uint WTD_CHOICE_FILE = 1;
    private const uint WTD_STATEACTION_VERIFY = 1;
    private const uint WTD_STATEACTION_CLOSE = 2;
    // Maps to WINTRUST_DATA.dwProvFlags = WTD_CACHE_ONLY_URL_RETRIEVAL, which
    // restricts CAPI2 chain building and revocation checking to what is already
    // in the local cryptographically-protected store. No CRL / OCSP / AIA-CA
    // fetch is attempted. This is CAPI2's native definition of "no network I/O".
    // Reference: https://learn.microsoft.com/en-us/windows/win32/api/wintrust/ns-wintrust-wintrust_data
    private const uint WTD_CACHE_ONLY_URL_RETRIEVAL = 4096;
}
