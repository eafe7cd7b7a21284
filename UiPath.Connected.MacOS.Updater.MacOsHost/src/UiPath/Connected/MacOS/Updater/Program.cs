using System;
using System.Linq;
using System.Threading.Tasks;
using UiPath.Connected.MacOS.Updater.MacOsHost;

namespace UiPath.Connected.MacOS.Updater
{
    /// <summary>
    /// Headless macOS daemon host for the macOS updater.
    ///
    ///   dotnet UiPath.Connected.MacOS.Updater.MacOsHost.dll [--perUser]
    ///   --perUser = per-user mode;
    ///   default = per-machine mode.
    /// </summary>
    internal static class Program
    {
        private static Task<int> Main(string[] args)
            => MacOsDaemonHost.RunAsync(perUser: args.Any(a => string.Equals(a, "--perUser", StringComparison.OrdinalIgnoreCase)));
    }
}
