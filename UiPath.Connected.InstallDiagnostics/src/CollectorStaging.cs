using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace UiPath.Connected.InstallDiagnostics
{
    /// <summary>
    /// A fresh per-run staging folder for the collectors.
    /// </summary>
    public sealed class CollectorStaging : IDisposable
    {
        public const string StagingFolderName = "UiPathPlatformDiagStaging";

        private CollectorStaging(string root, bool restrictToAdministrators)
        {
            Root = root;
            UserFolder = Path.Combine(root, "User");
            MachineFolder = Path.Combine(root, "Machine");

            if (restrictToAdministrators)
            {
                // The parent, too - a protected child DACL is not enough on a
                // writable parent.
                var parent = Path.GetDirectoryName(root);
                // Passing security here covers only a newly created folder, so an existing parent
                // keeps its own ACL unless it is set explicitly on the next line.
                Directory.CreateDirectory(parent, CreateRestrictedSecurity());
                new DirectoryInfo(parent).SetAccessControl(CreateRestrictedSecurity());

                // The GUID folder is new on every run, so its restricted DACL always applies, and
                // User and Machine inherit it.
                Directory.CreateDirectory(root, CreateRestrictedSecurity());
            }
            else
            {
                Directory.CreateDirectory(root);
            }

            // The collectors write into an existing folder, so the layout has to be
            // here before they start.
            Directory.CreateDirectory(UserFolder);
            Directory.CreateDirectory(MachineFolder);
        }

        public string Root { get; }
        public string UserFolder { get; }
        public string MachineFolder { get; }

        public static CollectorStaging CreateFresh(string baseDirectory = null, bool restrictToAdministrators = false)
        {
            // "N" gives 32 hex digits without hyphens, so every run stages in its own folder under
            // the shared StagingFolderName parent.
            var root = Path.Combine(
                baseDirectory ?? DefaultBaseDirectory(restrictToAdministrators),
                StagingFolderName,
                Guid.NewGuid().ToString("N"));

            return new CollectorStaging(root, restrictToAdministrators);
        }

        public static string DefaultBaseDirectory(bool restrictToAdministrators)
        {
            if (!restrictToAdministrators)
            {
                return Path.GetTempPath();
            }

            // %TEMP% for an elevated process is a per-user profile temp that the
            // standard user owns, so an elevated run stages under SystemTemp instead.
            var path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                "SystemTemp");

            if (!Directory.Exists(path))
            {
                throw new DirectoryNotFoundException(
                    "An elevated collection needs an administrator-controlled staging root, and " + path +
                    " does not exist.");
            }

            return path;
        }

        public static DirectorySecurity CreateRestrictedSecurity()
        {
            var security = new DirectorySecurity();
            // Protected without preserving inheritance, the folder drops every ACE from its parent
            // and keeps only SYSTEM and Administrators.
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

            foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            {
                security.AddAccessRule(
                    new FileSystemAccessRule(
                        new SecurityIdentifier(sid, null),
                        FileSystemRights.FullControl,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None,
                        AccessControlType.Allow));
            }

            return security;
        }

        public void Dispose()
        {
            try
            {
                if (Directory.Exists(Root))
                {
                    // Only this run's folder goes; the shared StagingFolderName parent stays for
                    // other runs.
                    Directory.Delete(Root, recursive: true);
                }
            }
            catch (Exception)
            {
                // A locked file must not turn a finished export into an error.
            }
        }
    }
}
