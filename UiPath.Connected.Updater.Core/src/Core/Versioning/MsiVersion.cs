using UiPath.Connected.Updater.Shared;

namespace UiPath.Connected.Updater.Core.Versioning
{
    /// <summary>
    /// The installed updater's version, as its Windows installer records it under
    /// <see cref="Conventions.UPDATER_VERSION_REGISTRY_KEY"/> (current user for a per-user install, else the machine).
    /// </summary>
    internal static class MsiVersion
    {
        private const string VersionValueName = "Version";

        public static string Read(bool perUser)
        {
            if (!OperatingSystem.IsWindows())
            {
                throw new PlatformNotSupportedException("Registry-based updater version lookup is not supported on this platform.");
            }

            using var key = (perUser ? Microsoft.Win32.Registry.CurrentUser : Microsoft.Win32.Registry.LocalMachine).OpenSubKey(Conventions.UPDATER_VERSION_REGISTRY_KEY);
            return key?.GetValue(VersionValueName) as string;
        }
    }
}
