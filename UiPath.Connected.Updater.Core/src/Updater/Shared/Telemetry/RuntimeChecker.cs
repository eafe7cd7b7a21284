/*
 * Detects once, at type initialization, whether the process runs on .NET Framework by
 * prefix-matching the runtime description.
 */
using System;
using System.Runtime.InteropServices;

namespace Updater.Shared.Telemetry
{
    internal static class RuntimeChecker
    {
        public static readonly bool IsNetFramework = RuntimeInformation.FrameworkDescription.StartsWith(".NET Framework", StringComparison.Ordinal);
    }
}
