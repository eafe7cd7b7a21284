/*
 * Turns on one process mitigation policy through kernel32's SetProcessMitigationPolicy and keeps a
 * readable status line about how that went. EnableRedirectionGuard passes Apply into Describe,
 * which asks for the redirection trust policy with the enforce flag and turns the returned code
 * into one of three messages. Apply turns the Win32 boolean into 0 or the last error code, and
 * into -1 when the call cannot be made at all. Until EnableRedirectionGuard runs, the status keeps
 * its "not attempted" text.
 */
using System;
using System.Runtime.InteropServices;

namespace UiPath.Connected.InstallDiagnostics
{
    /// <summary>
    /// Process-wide mitigations the collector enables for itself.
    /// </summary>
    public static class ProcessMitigations
    {
        internal const int ProcessRedirectionTrustPolicy = 16;
        internal const uint EnforceRedirectionTrust = 0x1;

        // From winerror.h.
        const int ErrorNotSupported = 50;
        const int ErrorInvalidParameter = 87;

        /// <summary>
        /// SetLastError = true is what lets Apply read the failure code with
        /// Marshal.GetLastWin32Error after a false return.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetProcessMitigationPolicy(int policy, ref uint buffer, IntPtr length);

        /// <summary>What the policy said, for the status report.</summary>
        public static string RedirectionGuardStatus { get; private set; } = "RedirectionGuard: not attempted.";

        /// <summary>
        /// Applies the redirection trust policy and records the outcome in
        /// <see cref="RedirectionGuardStatus"/>.
        /// </summary>
        public static void EnableRedirectionGuard()
        {
            RedirectionGuardStatus = Describe(Apply);
        }

        /// <summary>
        /// The apply step comes in as a delegate that returns 0 for success or an error code, so
        /// the mapping from codes to messages works with any result it is given.
        /// </summary>
        internal static string Describe(Func<int, uint, int> apply)
        {
            var flags = EnforceRedirectionTrust;
            var result = apply(ProcessRedirectionTrustPolicy, flags);

            switch (result)
            {
                case ErrorSuccess:
                    return "RedirectionGuard: enforced - junctions created by non-administrators are not followed.";

                // Both codes are read as the OS not offering this policy; for example, apply
                // returning 87 gives "unavailable on this Windows version (error 87)".
                case ErrorNotSupported:
                case ErrorInvalidParameter:
                    return "RedirectionGuard: unavailable on this Windows version (error " + result + ") - " +
                           "junction traversal is not blocked.";

                // Any other code lands here, including -1 from Apply when the native call threw.
                default:
                    return "RedirectionGuard: could not be enabled (error " + result + ") - " +
                           "junction traversal is not blocked.";
            }
        }

        static int Apply(int policy, uint flags)
        {
            try
            {
                var buffer = flags;
                // The length argument is the buffer size in bytes, 4 for a uint, and the flags are
                // copied into a local because the native call takes the buffer by reference.
                return SetProcessMitigationPolicy(policy, ref buffer, new IntPtr(Marshal.SizeOf<uint>())) ? ErrorSuccess
                    : Marshal.GetLastWin32Error();
            }
            catch (Exception)
            {
                return UnsupportedPlatform;
            }
        }

        const int ErrorSuccess = 0;

        // Returned when the Win32 call itself could not be made.
        const int UnsupportedPlatform = -1;
    }
}
