/*
 * Checks once, when the class is first used, whether the runtime describes itself as .NET
 * Framework.
 */
namespace Updater.Shared.Telemetry;

internal static class RuntimeChecker
{
    public static readonly bool IsNetFramework =
        System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription
            .StartsWith(".NET Framework", System.StringComparison.Ordinal);
}
