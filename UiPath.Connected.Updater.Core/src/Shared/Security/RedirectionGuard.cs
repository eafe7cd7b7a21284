using System.Diagnostics;
using System.Runtime.InteropServices;

namespace UiPath.Connected.Updater.Security
{
    /// <summary>
    /// Turns on the Windows redirection trust policy for the process, so junctions made by non-administrators are not
    /// followed by its later file operations. A failure never stops the host; the outcome goes to the log.
    /// </summary>
    public static class RedirectionGuard
    {
        /// <summary>Policy index and flag as passed to SetProcessMitigationPolicy.</summary>
        internal const int ProcessRedirectionTrustPolicy = 16;
        internal const uint EnforceRedirectionTrust = 0x1;

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetProcessMitigationPolicy(int policy, ref uint buffer, IntPtr length);

        /// <param name="log">Where the outcome is written; the trace log by default.</param>
        /// <param name="apply">The Win32 call (policy, flags, giving an error code); SetProcessMitigationPolicy by default.</param>
        /// <returns>True when the guard is enforced.</returns>
        public static bool TryEnableWithLogging(Action<string>? log = null, Func<int, uint, int>? apply = null)
        {
            log ??= message => Trace.TraceInformation(message);
            if (apply is null && !OperatingSystem.IsWindows())
            {
                log("RedirectionGuard: not enabled - the redirection trust policy exists only on Windows.");
                return false;
            }

            var result = (apply ?? Apply)(ProcessRedirectionTrustPolicy, EnforceRedirectionTrust);
            log(result == 0
                ? "RedirectionGuard: enforced - junctions created by non-administrators are not followed."
                : $"RedirectionGuard: could not be enabled (error {result}) - junction traversal is not blocked.");
            return result == 0;
        }

        static int Apply(int policy, uint flags)
        {
            var buffer = flags;
            return SetProcessMitigationPolicy(policy, ref buffer, new IntPtr(Marshal.SizeOf<uint>())) ? 0 : Marshal.GetLastWin32Error();
        }
    }
}
