/*
 * Captures user name, machine name and OS version once, as hashed and plain singletons. On .NET
 * Framework the OS version comes from native RtlGetVersion, falling back to Environment.OSVersion;
 * other runtimes use Environment.OSVersion directly.
 */
using System;
using System.Runtime.InteropServices;
using UiPath.Connected.Updater.Shared;

namespace Updater.Shared.Telemetry;

public class TelemetryEnvironmentInfo
{
    /// <summary>
    /// Field order and types must match the native record RtlGetVersion fills, because marshaling
    /// copies fields in declaration order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OsVersionInfo
    {
        private readonly int _osVersionInfoSize;
        internal readonly int _majorVersion;
        internal readonly int _minorVersion;
        private readonly int _buildNumber;
        private readonly PlatformID _platformId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        private readonly string _cSDVersion;

        public override string ToString()
        {
            var version = new Version(_majorVersion, _minorVersion, _buildNumber);
            var servicePack = ".0";
            if (!string.IsNullOrEmpty(_cSDVersion))
                servicePack = $" {_cSDVersion}";

            // For 10, 0, 19045 under a Win32NT platform id with an empty service-pack string, this
            // yields "Microsoft Windows NT 10.0.19045.0".
            return $"{new OperatingSystem(_platformId, version)}{servicePack}";
        }
    }

    /// <summary>
    /// Instance hashes the user and machine names and InstancePlainText keeps them raw; neither
    /// hashes OSVersion.
    /// </summary>
    internal static TelemetryEnvironmentInfo InstancePlainText { get; } = new TelemetryEnvironmentInfo(false);

    public static TelemetryEnvironmentInfo Instance { get; } = new TelemetryEnvironmentInfo(true);

    public string UserName { get; }

    public string MachineName { get; }

    public string OSVersion { get; }

    [DllImport("ntdll.dll", SetLastError = true)]
    static extern uint RtlGetVersion(out OsVersionInfo versionInformation);

    private TelemetryEnvironmentInfo(bool hashOutPII)
    {
        UserName = hashOutPII ? HashOutHelper.HashOut(Environment.UserName) : Environment.UserName;
        MachineName = hashOutPII ? HashOutHelper.HashOut(Environment.MachineName) : Environment.MachineName;
        OSVersion = GetOsVersion();
    }

    private static string GetOsVersion()
    {
        var osVersion = Environment.OSVersion.ToString();
        if (!RuntimeChecker.IsNetFramework)
        {
            return osVersion;
        }

        try
        {
            // A zero status means success; on a nonzero status or any exception, the
            // Environment.OSVersion string is kept.
            if (RtlGetVersion(out var versionInfo) == 0)
            {
                osVersion = versionInfo.ToString();
            }
        }
        catch {}

        return osVersion;
    }
}
