/*
 * Answers updater policy queries from plist preference files, checked in a fixed order. The
 * device-managed file comes first, then the local files. A non-root account sees its own file
 * before the machine-wide one, and root sees only the machine-wide file. Each query re-reads the
 * files through ManagedPreferencesReader and takes the first level holding a value of the expected
 * type. A value of the wrong type is logged and skipped, so a lower level can still answer. String
 * queries want a string, and numeric ones want a 64-bit integer that fits in an int, with plist
 * booleans arriving as 0 or 1.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace UiPath.Connected.Updater.Shared.GroupPolicy
{
    // Implements IGroupPolicyService from the device-wide managed preferences
    // plist (e.g. an MDM profile), layered over local preference files.
    internal class GroupPolicyService : IGroupPolicyService
    {
        private const string PolicyRegistryPath = @"SOFTWARE\Policies\UiPath\Platform";

        internal const string MachinePreferencesPath = "/Library/Preferences/com.uipath.platform.plist";

        private readonly ManagedPreferencesReader _managedPreferences;
        private readonly ManagedPreferencesReader[] _localPreferences;

        [DllImport("/usr/lib/libSystem.B.dylib")]
        private static extern uint geteuid();


        /// <summary>
        /// The parameterless constructor calls geteuid in libSystem, so it runs only on macOS; the
        /// effective user id decides whether the user-file layer exists.
        /// </summary>
        public GroupPolicyService() : this(new ManagedPreferencesReader(), LocalReaders(geteuid(), Environment.GetFolderPath(Environment.SpecialFolder.UserProfile))) { }

        public string? GetChannel()
        {
            // Channel reads only the device-managed file, so a local preference file can never set
            // it.
            return GetPolicyValue(PolicyValueNames.Channel, managedOnly: true);
        }

        public string? GetDownloadRootLocation()
        {
            return GetPolicyValue(PolicyValueNames.DownloadRootLocation);
        }

        public int? GetMaxPostponeDays()
        {
            return GetPolicyIntValue(PolicyValueNames.MaxPostponeDays);
        }

        public string? GetMaxAllowedVersion()
        {
            return GetPolicyValue(PolicyValueNames.MaxAllowedVersion);
        }

        public bool? GetAutoUpdateDisabled()
        {
            var value = GetPolicyIntValue(PolicyValueNames.AutoUpdateDisabled);
            if (value == null)
                return null;
            // A plist boolean true reaches here as 1 and false as 0; any other non-zero integer,
            // such as 5, also means disabled.
            return value.Value != 0;
        }

        internal GroupPolicyService(ManagedPreferencesReader managedPreferences, params ManagedPreferencesReader[] localPreferences)
        {
            _managedPreferences = managedPreferences;
            _localPreferences = localPreferences;
        }

        // Root reads only the machine-wide file; any other account has its own
        // preferences file layered above the machine-wide one.
        internal static ManagedPreferencesReader[] LocalReaders(uint euid, string home)
        {
            var system = ManagedPreferencesReader.ForLocalFile(MachinePreferencesPath);
            // For euid 0 the machine-wide file is the only local layer; for euid 501 with home
            // /Users/x, /Users/x/Library/Preferences/com.uipath.platform.plist is read before the
            // machine-wide file.
            if (euid == 0)
                return [system];

            return [ManagedPreferencesReader.ForLocalFile(Path.Combine(home, "Library", "Preferences", "com.uipath.platform.plist")), system];
        }

        private IEnumerable<ManagedPreferencesReader> Levels(bool managedOnly)
        {
            // The iterator is lazy, so a level's file is read only after every level above it has
            // given no usable value.
            yield return _managedPreferences;
            if (managedOnly)
                yield break;
            foreach (var local in _localPreferences)
                yield return local;
        }

        // managedOnly pins a preference to whatever the device manager configured.
        private string? GetPolicyValue(string valueName, bool managedOnly = false)
        {
            foreach (var level in Levels(managedOnly))
            {
                if (!level.Read().TryGetValue(valueName, out var value))
                    continue;

                if (value is string s)
                    return s;

                Trace.TraceWarning($"Preference '{valueName}' has the wrong type at {level.Path} (value '{value}'); ignoring it");
            }
            return null;
        }

        // A present but unusable value is a deliberate decline to the next level ("no policy"),
        // not a claim that the operator wants the number zero.
        private int? GetPolicyIntValue(string valueName)
        {
            foreach (var level in Levels(false))
            {
                if (!level.Read().TryGetValue(valueName, out var value))
                    continue;

                if (value is not long l)
                {
                    Trace.TraceWarning($"Preference '{valueName}' has the wrong type at {level.Path} (value '{value}'); ignoring it");
                    continue;
                }
                // For example, 3000000000 in the managed file is logged and skipped, and the local
                // files are consulted next.
                if (l is < int.MinValue or > int.MaxValue)
                {
                    Trace.TraceWarning($"Managed preference '{valueName}'={l} at {level.Path} is outside the 32-bit range; ignoring it");
                    continue;
                }
                return (int)l;
            }
            return null;
        }
    }
}
