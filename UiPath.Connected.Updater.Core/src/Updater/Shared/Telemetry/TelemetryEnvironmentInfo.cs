/*
 * Captures user name, machine name and operating-system version for telemetry. Two static
 * instances exist, one passing user and machine names through HashOutHelper.HashOut and one in
 * plain text. The OS version comes from Environment.OSVersion, except on .NET Framework, where the
 * native RtlGetVersion result is preferred when that call succeeds.
 */
using System;
using System.Runtime.InteropServices;
using UiPath.Connected.Updater.Shared;

namespace Updater.Shared.Telemetry
{
    public class TelemetryEnvironmentInfo
    {
        private TelemetryEnvironmentInfo(bool hashOutPII)
        {
            this.UserName = (hashOutPII ? HashOutHelper.HashOut(Environment.UserName) : Environment.UserName);
            this.MachineName = (hashOutPII ? HashOutHelper.HashOut(Environment.MachineName) : Environment.MachineName);
            this.OSVersion = TelemetryEnvironmentInfo.GetOsVersion();
        }

        private static string GetOsVersion()
        {
            string environmentBasedOsVersion = Environment.OSVersion.ToString();
            if (!RuntimeChecker.IsNetFramework)
            {
                return environmentBasedOsVersion;
            }
            else
            {
                try
                {
                    OsVersionInfo info;
                    // Zero is the success status; any other status, or an exception swallowed by
                    // the empty catch below, keeps the Environment.OSVersion string.
                    if (TelemetryEnvironmentInfo.RtlGetVersion(out info) == 0U)
                    {
                        environmentBasedOsVersion = info.ToString();
                    }
                }
                catch
                {
                }
                return environmentBasedOsVersion;
            }
        }

        [DllImport("ntdll.dll", SetLastError = true)]
        private static extern uint RtlGetVersion(out TelemetryEnvironmentInfo.OsVersionInfo versionInformation);

        /// <summary>
        /// Both static instances are built once at type initialization, so later changes to user or
        /// machine name are not reflected.
        /// </summary>
        internal static TelemetryEnvironmentInfo InstancePlainText { get; } = new TelemetryEnvironmentInfo(false);
        public static TelemetryEnvironmentInfo Instance { get; } = new TelemetryEnvironmentInfo(true);

        public string UserName { get; }

        public string MachineName { get; }

        public string OSVersion { get; }

        /// <summary>
        /// Field order follows the native version-info layout, with a 128-character inline string,
        /// so marshaling can fill it directly from RtlGetVersion.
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

            /// <summary>
            /// Formats through OperatingSystem, then appends either the service-pack text after a
            /// space or ".0"; e.g. major 10, minor 0, build 19045, platform Win32NT and no
            /// service-pack text gives "Microsoft Windows NT 10.0.19045.0".
            /// </summary>
            public override string ToString()
            {
                Version vr = new Version(this._majorVersion, this._minorVersion, this._buildNumber);
                string suffix = ".0";
                if (!string.IsNullOrEmpty(this._cSDVersion))
                {
                    suffix = " " + this._cSDVersion;
                }
                return $"{new OperatingSystem(this._platformId, vr)}{suffix}";
            }
        }
    }
}
