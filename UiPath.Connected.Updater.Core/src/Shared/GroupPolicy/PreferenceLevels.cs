using System.Runtime.InteropServices;
using UiPath.Connected.Updater.Shared.GroupPolicy;

namespace UiPath.Connected.Updater.Policies
{
    /// <summary>
    /// The local preference files layered under the device-managed preferences, for the current process.
    /// </summary>
    internal static class PreferenceLevels
    {
        internal const string MachinePreferencesPath = "/Library/Preferences/com.uipath.platform.plist";

        [DllImport("/usr/lib/libSystem.B.dylib")]
        private static extern uint geteuid();

        /// <summary>
        /// Root reads only the machine-wide file; any other account has its own preferences file read first.
        /// Preference files exist only on macOS, so elsewhere there are none.
        /// </summary>
        internal static IEnumerable<ManagedPreferencesReader> LocalReadersForCurrentProcess()
        {
            if (!OperatingSystem.IsMacOS())
                return [];

            var system = ManagedPreferencesReader.ForLocalFile(MachinePreferencesPath);
            if (geteuid() == 0)
                return [system];

            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return [ManagedPreferencesReader.ForLocalFile(Path.Combine(home, "Library", "Preferences", "com.uipath.platform.plist")), system];
        }
    }
}
