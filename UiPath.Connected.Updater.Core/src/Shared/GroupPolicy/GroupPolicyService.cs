/*
 * Answers updater policy questions from layered preference stores, taking the first usable value
 * in level order: the managed reader, then the local readers chosen for the current process.
 * Channel is read from the managed level only; every other setting may come from any level. Values
 * of the wrong type, and integers outside the 32-bit range, are traced and passed over so a lower
 * level can supply the setting. Nothing is cached, so each call rereads the stores it reaches.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UiPath.Connected.Updater.Policies;

namespace UiPath.Connected.Updater.Shared.GroupPolicy
{
    // Reads managed preferences first, then the local ones.
    internal class GroupPolicyService : IGroupPolicyService
    {
        private readonly ManagedPreferencesReader _managedPreferences;
        private readonly ManagedPreferencesReader[] _localPreferences;

        public string GetChannel()
        {
            return GetPolicyValue("Channel", managedOnly: true);
        }

        public string GetDownloadRootLocation()
        {
            return GetPolicyValue("DownloadRootLocation");
        }

        public int? GetMaxPostponeDays()
        {
            return GetPolicyIntValue("MaxPostponeDays");
        }

        public string GetMaxAllowedVersion()
        {
            return GetPolicyValue("MaxAllowedVersion");
        }

        public bool? GetAutoUpdateDisabled()
        {
            var value = GetPolicyIntValue("AutoUpdateDisabled");
            // Any non-zero integer disables updates: 2 or -1 give true, 0 gives false, and no
            // usable value at any level gives null.
            return value.HasValue ? value.Value != 0 : null;
        }

        /// <summary>
        /// The local readers are materialized once here, so their order is fixed for the life of
        /// this instance.
        /// </summary>
        public GroupPolicyService()
            : this(new ManagedPreferencesReader(), PreferenceLevels.LocalReadersForCurrentProcess().ToArray())
        {
        }

        internal GroupPolicyService(ManagedPreferencesReader managedPreferences, params ManagedPreferencesReader[] localPreferences)
        {
            _managedPreferences = managedPreferences;
            _localPreferences = localPreferences;
        }

        /// <summary>
        /// Lazy: a level's Read runs only when the caller's loop reaches it, so a hit at the
        /// managed level leaves the local stores unread.
        /// </summary>
        private IEnumerable<(IReadOnlyDictionary<string, object> Settings, string Path)> Levels(bool managedOnly)
        {
            yield return (_managedPreferences.Read(), _managedPreferences.Path);

            if (managedOnly)
            {
                yield break;
            }

            foreach (var reader in _localPreferences)
            {
                yield return (reader.Read(), reader.Path);
            }
        }

        // Only a string (or absent) value counts: anything else on a given level is ignored, and the
        // lower level is consulted.
        private string GetPolicyValue(string valueName, bool managedOnly = false)
        {
            foreach (var (settings, path) in Levels(managedOnly))
            {
                if (!settings.TryGetValue(valueName, out var value))
                {
                    continue;
                }

                // An empty string still matches, so it wins over any value at a lower level.
                if (value is string text)
                {
                    return text;
                }

                Trace.TraceWarning($"Preference '{valueName}' has the wrong type at {path} (value '{value}'); ignoring it");
            }

            return null;
        }

        // Only an Int64 (or absent) value counts, and it must fit the 32-bit range the consumers
        // accept: a value of the wrong type or out of range is ignored and the lower level is consulted.
        private int? GetPolicyIntValue(string valueName)
        {
            foreach (var (settings, path) in Levels(managedOnly: false))
            {
                if (!settings.TryGetValue(valueName, out var value))
                {
                    continue;
                }

                // Only a boxed long matches; a boxed int or a string such as '5' counts as the
                // wrong type.
                if (value is not long number)
                {
                    Trace.TraceWarning($"Preference '{valueName}' has the wrong type at {path} (value '{value}'); ignoring it");
                    continue;
                }

                // For example 3000000000 is skipped with a warning and the next level is checked.
                if (number < int.MinValue || number > int.MaxValue)
                {
                    Trace.TraceWarning($"Managed preference '{valueName}'={number} at {path} is outside the 32-bit range; ignoring it");
                    continue;
                }

                return (int)number;
            }

            return null;
        }
    }
}
