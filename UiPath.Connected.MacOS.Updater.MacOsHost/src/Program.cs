/*
 * Entry point that starts the daemon, using per-user mode when any argument equals --perUser,
 * ignoring case.
 */
using System.Linq;
using System.Threading.Tasks;

namespace UiPath.Connected.MacOS.Updater.MacOsHost;

internal static class Program
{
    private static Task<int> Main(string[] args) => MacOsDaemonHost.RunAsync(args.Any(a => string.Equals(a, "--perUser", System.StringComparison.OrdinalIgnoreCase)));
}
