using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UiPath.Connected.InstallDiagnostics
{
    /// <summary>
    /// A local profile, identified by its account SID, with the Local AppData folder to look in.
    /// </summary>
    public class UserProfileLocation
    {
        public UserProfileLocation(string name, string profileRoot, string localAppDataPath,
            string localAppDataOrigin, string identity)
        {
            Name = name;
            ProfileRoot = profileRoot;
            LocalAppDataPath = localAppDataPath;
            LocalAppDataOrigin = localAppDataOrigin;
            Identity = identity;
        }

        /// <summary>The profile folder's name.</summary>
        public string Name { get; }

        /// <summary>The profile's root folder.</summary>
        public string ProfileRoot { get; }

        /// <summary>The profile's Local AppData folder.</summary>
        public string LocalAppDataPath { get; }

        /// <summary>Where the Local AppData value this was resolved from was read.</summary>
        public string LocalAppDataOrigin { get; }

        /// <summary>The account SID, or the profile root when no SID is known.</summary>
        public string Identity { get; }

        /// <summary>
        /// The profile folder name followed by a digest of the identity, so that two profiles with
        /// the same folder name do not share a destination.
        /// </summary>
        public string DestinationFolderName
        {
            // The result is the folder name, a dot, then eight lowercase hex digits. For example,
            // folder "Admin" gives "Admin." followed by the digest.
            get { return Name + "." + IdentityDigest(Identity); }
        }

        /// <summary>The folder to validate the collector's access against.</summary>
        public string ValidationRoot
        {
            get { return ProfileRoot; }
        }

        private static string IdentityDigest(string identity)
        {
            // FNV-1a: stable across runs, unlike Object.GetHashCode().
            unchecked
            {
                // This is the 32-bit FNV offset basis, and 127 multiplies by the FNV prime. With
                // unchecked, the product wraps modulo 2^32. Upper-casing first makes identities
                // that differ only in case share a digest. The identity must not be null.
                uint hash = 2166136261;
                foreach (var value in Encoding.UTF8.GetBytes(identity.ToUpperInvariant()))
                {
                    hash = (hash ^ value) * 16777619;
                }

                // "x8" zero-pads, so every digest is exactly eight characters.
                return hash.ToString("x8");
            }
        }
    }

    public static class UserProfileLocator
    {
        const string UserProfileVariable = "%USERPROFILE%";

        /// <summary>The default Local AppData location below the profile root.</summary>
        public static readonly string DefaultLocalAppDataRelativePath =
            Path.Combine("AppData", "Local");

        /// <summary>
        /// Enumerates local profiles from the registry rather than by listing C:\Users.
        ///
        /// <para>Local AppData is resolved from the user's hive when it is loaded into HKU. The
        /// default layout is only assumed when no usable folder is read from the hive.</para>
        /// </summary>
        public static List<UserProfileLocation> ReadUserProfileLocations(
            IUserProfileRegistry registry, ICollection<string> warnings = null)
        {
            var profiles = new List<UserProfileLocation>();
            // Each SID has its own try block, so one unreadable entry is reported and skipped
            // without losing the rest. An exception from GetProfileSids itself is not caught here.
            foreach (var profileSid in registry.GetProfileSids())
            {
                try
                {
                    var profileRoot = registry.GetProfileImagePath(profileSid);
                    if (string.IsNullOrEmpty(profileRoot))
                    {
                        if (warnings != null)
                        {
                            warnings.Add(profileSid + ": skipped, the registry entry has no ProfileImagePath");
                        }

                        continue;
                    }

                    // Any variables left in the image path are expanded with the collector's own
                    // environment.
                    profiles.Add(Resolve(
                        registry, profileSid, Environment.ExpandEnvironmentVariables(profileRoot), warnings));
                }
                catch (Exception ex)
                {
                    if (warnings != null)
                    {
                        warnings.Add(profileSid + ": skipped, the registry entry could not be read - " +
                                     ex.GetType().Name + ": " + ex.Message);
                    }
                }
            }

            return profiles;
        }

        /// <summary>
        /// Used when the caller points at a single profile root; the default layout is assumed.
        /// </summary>
        public static UserProfileLocation FromProfileRoot(string profileRoot)
        {
            // No SID is known here, so the root itself serves as the identity.
            return DefaultLocation(profileRoot, profileRoot);
        }

        static UserProfileLocation Resolve(IUserProfileRegistry registry, string profileSid, string profileRoot,
            ICollection<string> warnings)
        {
            var configured = registry.GetUnexpandedLocalAppData(profileSid);
            // Null or empty means the hive is not loaded or has no such value. Both cases fall
            // through to the default layout.
            if (!string.IsNullOrEmpty(configured))
            {
                // Only the first %USERPROFILE% is replaced, and no other variable is expanded.
                var expanded = ExpandUserProfileVariable(configured, profileRoot);

                // Checked before containment, because a UNC path is not "inside" the profile and
                // the remote-path answer is the useful one to give someone who hit it.
                if (FileSystemHelpers.IsRemotePath(expanded))
                {
                    if (warnings != null)
                    {
                        warnings.Add(profileSid + ": the user hive points Local AppData at " + expanded +
                                     ", which is remote; it was not opened and the default layout is assumed instead");
                    }

                    return DefaultLocation(profileRoot, profileSid);
                }

                // GetPathRoot yields the drive or share root. A null root falls back to the path
                // itself.
                var targetRoot = Path.GetPathRoot(expanded) ?? expanded;
                string refusal;
                if (FileSystemHelpers.IsUnsafeToCollect(expanded, targetRoot, out refusal))
                {
                    if (warnings != null)
                    {
                        warnings.Add(profileSid + ": the user hive points Local AppData at " + expanded +
                                     ", which was not followed (" + refusal + "); the default layout is assumed instead");
                    }

                    return DefaultLocation(profileRoot, profileSid);
                }

                // Example: with root C:\Users\Ann, C:\Users\Ann\AppData\Local passes. Both D:\Data
                // and C:\Users\AnnX\Local are refused.
                if (!IsInsideProfile(expanded, profileRoot))
                {
                    if (warnings != null)
                    {
                        warnings.Add(profileSid + ": the user hive points Local AppData at " + expanded +
                                     ", outside the profile root; an attacker-chosen path cannot be its own trusted root, so the default layout is assumed instead");
                    }

                    return DefaultLocation(profileRoot, profileSid);
                }

                // A configured folder that passes every check but does not exist falls back to the
                // default without a warning.
                if (Directory.Exists(expanded))
                {
                    return new UserProfileLocation(
                        ProfileFolderName(profileRoot), profileRoot, expanded,
                        "read from the loaded user hive HKU\\" + profileSid, profileSid);
                }
            }

            return DefaultLocation(profileRoot, profileSid);
        }

        static UserProfileLocation DefaultLocation(string profileRoot, string identity)
        {
            // The default folder is not checked for existence.
            return new UserProfileLocation(
                ProfileFolderName(profileRoot), profileRoot,
                Path.Combine(profileRoot, DefaultLocalAppDataRelativePath),
                "assumed to be the default " + DefaultLocalAppDataRelativePath +
                " layout, because no existing folder was read from the user hive - it is not loaded, or the path it configures is gone; a redirected known folder would not be collected",
                identity);
        }

        static string ExpandUserProfileVariable(string value, string profileRoot)
        {
            // Windows variable names are case-insensitive, so the match is too. Example:
            // "%USERPROFILE%\AppData\Local" with root C:\Users\Ann gives
            // C:\Users\Ann\AppData\Local.
            var index = value.IndexOf(UserProfileVariable, StringComparison.OrdinalIgnoreCase);
            if (index < 0)
            {
                return value;
            }

            return value.Substring(0, index) + profileRoot + value.Substring(index + UserProfileVariable.Length);
        }

        static bool IsInsideProfile(string path, string profileRoot)
        {
            try
            {
                // Trailing separators are trimmed so that appending one below gives exactly one. A
                // root written as "C:\Users\Ann\" then compares the same as "C:\Users\Ann".
                var root = Path.GetFullPath(profileRoot)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var candidate = Path.GetFullPath(path);
                // The appended separator keeps C:\Users\AnnX from matching C:\Users\Ann. It also
                // means the root itself does not count as inside.
                return candidate.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // A path that GetFullPath rejects counts as outside, so the default layout is
                // used.
                return false;
            }
        }

        static string ProfileFolderName(string profileRoot)
        {
            // Trimming first makes "C:\Users\Ann\" give "Ann" rather than an empty name.
            return Path.GetFileName(profileRoot.TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        }
    }
}
