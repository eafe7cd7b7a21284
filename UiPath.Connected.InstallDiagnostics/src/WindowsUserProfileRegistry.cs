/*
 * Reads the profile list under HKLM and each user's shell folder value under HKU for the profile
 * locator. GetProfileSids throws when the ProfileList key cannot be opened. GetProfileImagePath
 * and GetUnexpandedLocalAppData return null when a key or value is missing, and the second also
 * turns any exception into null. An unloaded user hive has no HKU subkey, so its Local AppData
 * also reads as null.
 */
using System.Collections.Generic;
using Microsoft.Win32;

namespace UiPath.Connected.InstallDiagnostics
{
    /// <summary>
    /// Resolves the local profiles from the registry, and a profile's Local AppData from its user
    /// hive when that hive is loaded into HKU.
    /// </summary>
    public class WindowsUserProfileRegistry : IUserProfileRegistry
    {
        public const string ProfileListKeyPath =
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";

        const string UserShellFoldersKeyPath =
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders";

        const string LocalAppDataValueName = "Local AppData";

        public IEnumerable<string> GetProfileSids()
        {
            using (var profileList = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(ProfileListKeyPath))
            {
                if (profileList == null)
                {
                    throw new System.InvalidOperationException(
                        @"Registry key HKLM\" + ProfileListKeyPath + " could not be opened.");
                }

                // GetSubKeyNames returns an array filled before the key is disposed, so the caller
                // can enumerate it after the using block ends.
                return profileList.GetSubKeyNames();
            }
        }

        public string GetProfileImagePath(string profileSid)
        {
            using (var profileList = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(ProfileListKeyPath))
            using (var profile = profileList?.OpenSubKey(profileSid))
            {
                // GetValue with no options expands REG_EXPAND_SZ data, and "as string" turns any
                // non-string value into null.
                return profile?.GetValue("ProfileImagePath") as string;
            }
        }

        public string GetUnexpandedLocalAppData(string profileSid)
        {
            try
            {
                using (var users = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Default))
                using (var userShellFolders = users.OpenSubKey(profileSid + @"\" + UserShellFoldersKeyPath))
                {
                    // Environment names are left unexpanded so that "%USERPROFILE%" reaches the
                    // locator as written and is replaced there with the profile root instead of
                    // this process's own profile.
                    return userShellFolders?.GetValue(
                        LocalAppDataValueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                }
            }
            catch (System.Exception)
            {
                // Denied access, a malformed SID path or any other failure all read as "no value"
                // to the caller.
                return null;
            }
        }
    }
}
