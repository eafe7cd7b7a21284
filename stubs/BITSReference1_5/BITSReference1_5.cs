// Stand-in for the BITS 1.5 type-library interop (BITSReference1_5), which a COM reference generates on Windows and
// `dotnet build` cannot: hand-written [ComImport] declarations of the members BitsDownloader calls, with the
// interface and class ids of the Windows SDK's bits.h. Vtable slots before a called member are kept as placeholders.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace BITSReference1_5;

public enum BG_JOB_TYPE { BG_JOB_TYPE_DOWNLOAD, BG_JOB_TYPE_UPLOAD, BG_JOB_TYPE_UPLOAD_REPLY }

public enum BG_JOB_PRIORITY { BG_JOB_PRIORITY_FOREGROUND, BG_JOB_PRIORITY_HIGH, BG_JOB_PRIORITY_NORMAL, BG_JOB_PRIORITY_LOW }

public enum BG_JOB_STATE
{
    BG_JOB_STATE_QUEUED, BG_JOB_STATE_CONNECTING, BG_JOB_STATE_TRANSFERRING, BG_JOB_STATE_SUSPENDED, BG_JOB_STATE_ERROR,
    BG_JOB_STATE_TRANSIENT_ERROR, BG_JOB_STATE_TRANSFERRED, BG_JOB_STATE_ACKNOWLEDGED, BG_JOB_STATE_CANCELLED
}

public enum BG_ERROR_CONTEXT
{
    BG_ERROR_CONTEXT_NONE, BG_ERROR_CONTEXT_UNKNOWN, BG_ERROR_CONTEXT_GENERAL_QUEUE_MANAGER, BG_ERROR_CONTEXT_QUEUE_MANAGER_NOTIFICATION,
    BG_ERROR_CONTEXT_LOCAL_FILE, BG_ERROR_CONTEXT_REMOTE_FILE, BG_ERROR_CONTEXT_GENERAL_TRANSPORT, BG_ERROR_CONTEXT_REMOTE_APPLICATION
}

[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct GUID
{
    public uint Data1;
    public ushort Data2;
    public ushort Data3;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
    public byte[] Data4;
}

[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct _BG_JOB_PROGRESS
{
    public ulong BytesTotal;
    public ulong BytesTransferred;
    public uint FilesTotal;
    public uint FilesTransferred;
}

[ComImport, Guid("19C613A0-FCB8-4F28-81AE-897C3D078F81"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IBackgroundCopyError
{
    void GetError(out BG_ERROR_CONTEXT pContext, [MarshalAs(UnmanagedType.Error)] out int pCode);
    void GetFile(out IntPtr pVal);
    /// <summary>
    /// The interface ends here, while the BITS IBackgroundCopyError goes on with
    /// GetErrorContextDescription and GetProtocol.
    /// </summary>
    void GetErrorDescription(uint LanguageId, [MarshalAs(UnmanagedType.LPWStr)] out string pErrorDescription);
}

[ComImport, Guid("37668D37-507E-4160-9316-26306D150B12"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IBackgroundCopyJob
{
    void AddFileSet(uint cFileCount, IntPtr pFileSet);
    void AddFile([MarshalAs(UnmanagedType.LPWStr)] string RemoteUrl, [MarshalAs(UnmanagedType.LPWStr)] string LocalName);
    void EnumFiles(out IntPtr pEnum);
    void Suspend();
    void Resume();
    void Cancel();
    void Complete();
    void GetId(out GUID pVal);
    void GetType(out BG_JOB_TYPE pVal);
    void GetProgress(out _BG_JOB_PROGRESS pVal);
    void GetTimes(out IntPtr pVal);
    void GetState(out BG_JOB_STATE pVal);
    void GetError(out IBackgroundCopyError ppError);
    void GetOwner(out IntPtr pVal);
    void SetDisplayName([MarshalAs(UnmanagedType.LPWStr)] string Val);
    void GetDisplayName(out IntPtr pVal);
    void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string Val);
    void GetDescription(out IntPtr pVal);
    void SetPriority(BG_JOB_PRIORITY Val);
    void GetPriority(out BG_JOB_PRIORITY pVal);
    void SetNotifyFlags(uint Val);
    void GetNotifyFlags(out uint pVal);
    void SetNotifyInterface(IntPtr Val);
    void GetNotifyInterface(out IntPtr pVal);
    /// <summary>
    /// The interface ends here, while the BITS IBackgroundCopyJob goes on with further members such
    /// as GetMinimumRetryDelay and TakeOwnership.
    /// </summary>
    void SetMinimumRetryDelay(uint Seconds);
}

/// <summary>
/// Only CreateJob and GetJob are declared; the BITS IBackgroundCopyManager also has EnumJobs and
/// GetErrorDescription, which cannot be called through this stub.
/// </summary>
[ComImport, Guid("5CE34C0D-0DC9-4C1F-897C-DAA1B78CEE7C"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IBackgroundCopyManager
{
    void CreateJob([MarshalAs(UnmanagedType.LPWStr)] string DisplayName, BG_JOB_TYPE Type, out GUID pJobId, out IBackgroundCopyJob ppJob);
    void GetJob(ref GUID jobID, out IBackgroundCopyJob ppJob);
}

/// <summary>The BackgroundCopyManager1_5 coclass.</summary>
[ComImport, Guid("F087771F-D74F-4C1A-BB8A-E16ACA9124EA"), ClassInterface(ClassInterfaceType.None)]
public class BackgroundCopyManager1_5Class : IBackgroundCopyManager
{
    [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
    public virtual extern void CreateJob([MarshalAs(UnmanagedType.LPWStr)] string DisplayName, BG_JOB_TYPE Type, out GUID pJobId, out IBackgroundCopyJob ppJob);

    [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
    public virtual extern void GetJob(ref GUID jobID, out IBackgroundCopyJob ppJob);
}
