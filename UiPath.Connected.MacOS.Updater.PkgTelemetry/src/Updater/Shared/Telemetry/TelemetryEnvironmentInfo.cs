/*
 * Gathers the user name, machine name and OS version for telemetry in two static instances built
 * once: Instance hashes both names and InstancePlainText keeps them as read. The OS version comes
 * from Environment.OSVersion, except on .NET Framework, where RtlGetVersion is tried first and
 * formatted by the struct.
 */
using System;
using System.Runtime.InteropServices;

// ReSharper disable InconsistentNaming

namespace Updater.Shared.Telemetry;

public class TelemetryEnvironmentInfo
{
    [DllImport("ntdll.dll", SetLastError = true)]
    private static extern uint RtlGetVersion(out OsVersionInfo versionInformation);

    /// <summary>
    /// Field order and types must match the native structure that sequential marshalling fills; the
    /// CSD text is a fixed inline buffer of 128 characters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OsVersionInfo
    {
        readonly int _osVersionInfoSize;
        internal readonly int _majorVersion;
        internal readonly int _minorVersion;
        readonly int _buildNumber;
        readonly PlatformID _platformId;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        readonly string? _cSDVersion;

        public override string ToString()
        {
            var version = new Version(_majorVersion, _minorVersion, _buildNumber);
            // With no CSD text, version 10.0.19045 ends as 10.0.19045.0; otherwise a space and the
            // CSD text follow.
            string vers = ".0";

            if (!string.IsNullOrEmpty(_cSDVersion))
            {
                vers = " " + _cSDVersion;
            }

            return $"{new OperatingSystem(_platformId, version)}{vers}";
        }
    }

    public string UserName { get; }

    public string MachineName { get; }

    public string? OSVersion { get; }

    internal static TelemetryEnvironmentInfo InstancePlainText { get; } = new(false);

    public static TelemetryEnvironmentInfo Instance { get; } = new(true);

    private TelemetryEnvironmentInfo(bool hashOutPII)
    {
        UserName = hashOutPII ? UiPath.Connected.Updater.Shared.HashOutHelper.HashOut(Environment.UserName) : Environment.UserName;
        MachineName = hashOutPII ? UiPath.Connected.Updater.Shared.HashOutHelper.HashOut(Environment.MachineName) : Environment.MachineName;
        OSVersion = GetOsVersion();
    }

    private static string GetOsVersion()
    {
        var tempOsVersion = Environment.OSVersion.ToString();

        if (!RuntimeChecker.IsNetFramework)
        {
            return tempOsVersion;
        }

        try
        {
            // A status of 0 means success; any other status, or a failure to call RtlGetVersion,
            // falls back to Environment.OSVersion.
            return RtlGetVersion(out var osVersionInfo) == 0 ? osVersionInfo.ToString() : tempOsVersion;
        }
        catch
        {
            return tempOsVersion;
        }
    }
}
