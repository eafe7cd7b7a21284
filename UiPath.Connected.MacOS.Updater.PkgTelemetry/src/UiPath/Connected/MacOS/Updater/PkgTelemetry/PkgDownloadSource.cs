using System;
using System.Runtime.InteropServices;
using Updater.Shared.Telemetry;

namespace UiPath.Connected.MacOS.Updater.PkgTelemetry;

/// <summary>
/// Reads the package's download origin from its kMDItemWhereFroms extended attribute and
/// maps the recorded URL to a StudioWeb download correlation result.
/// </summary>
internal static class PkgDownloadSource
{
    public const string AttributeName = "com.apple.metadata:kMDItemWhereFroms";
    internal const int MaxAttributeBytes = 65536;

    // errno values Darwin defines for the missing-attribute and too-small-buffer cases.
    private const int ENOATTR = 93;
    private const int ERANGE = 34;

    /// <summary>
    /// P/Invokes libc getxattr.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern nint getxattr(
        [MarshalAs(UnmanagedType.LPStr)] string path,
        [MarshalAs(UnmanagedType.LPStr)] string name,
        byte[] value,
        nuint size,
        uint position,
        int options);

    public static DownloadSourceResult Read(string? pkgPath)
    {
        if (string.IsNullOrEmpty(pkgPath))
        {
            return new DownloadSourceResult("noPackagePath");
        }

        try
        {
            // The buffer is fixed at 64 KiB. A larger attribute makes getxattr fail with ERANGE,
            // which is reported as tooLarge with no retry.
            var buffer = new byte[MaxAttributeBytes];
            var length = getxattr(pkgPath, AttributeName, buffer, (nuint)buffer.Length, 0, 0);

            if (length < 0)
            {
                // This is read straight after the call, before another P/Invoke can overwrite the
                // saved error.
                var errno = Marshal.GetLastPInvokeError();
                return errno switch
                {
                    ERANGE => new DownloadSourceResult("readError", error: "tooLarge"),
                    ENOATTR => new DownloadSourceResult("noAttribute"),
                    _ => new DownloadSourceResult("readError", error: $"errno:{errno}")
                };
            }

            return FromAttribute(buffer.AsSpan(0, (int)length));
        }
        catch (Exception e)
        {
            // Any failure, such as a failed library load, becomes readError carrying only the
            // exception type name, never a path or message.
            return new DownloadSourceResult("readError", error: e.GetType().Name);
        }
    }

    /// <summary>
    /// Decodes the attribute payload: a binary plist whose first entry is the download URL.
    /// </summary>
    public static DownloadSourceResult FromAttribute(ReadOnlySpan<byte> attribute)
    {
        var urls = BinaryPlist.TryReadStringArray(attribute);
        if (urls is null)
        {
            return new DownloadSourceResult("readError", error: "malformedPlist");
        }

        // An empty URL list is passed on as null, which FromDownloadUrl reports as noAttribute.
        return StudioWebDownloadSource.FromDownloadUrl(urls.Count > 0 ? urls[0] : null);
    }
}
