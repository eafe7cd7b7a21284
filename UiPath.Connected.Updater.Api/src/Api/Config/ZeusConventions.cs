using System;
using System.IO;
using System.Linq;

namespace UiPath.Connected.Updater.Api.Config
{
    internal class ZeusConventions
    {
        private const string RootFolder = "UiPathPlatform";
        private const string UpdaterSubFolder = "Updater";
        private const string AgentFileName = "UiPath.Connected.Updater.App.exe";
        // Folder name the macOS updater/connect pkg used to install under; lets the Installer locate a
        // pkg that was installed before the connect identity was removed.
        private const string MacOsLegacyInstallFolder = "UiPath Connected";
        /// <summary>
        /// Order matters: the first existing folder wins, and index 0 is the fallback.
        /// </summary>
        private static readonly string[] MacOsInstallFolders = ["UiPath", MacOsLegacyInstallFolder];
        // File name of the macOS binary in the install folder; different from the Windows agent's.
        private const string MacOsCliFileName = "UiPath.Connected.MacOS.Updater.MacOsCli";

        internal static string GetLegacyZeusAppPath(bool isPerUser)
        {
            return isPerUser ? GetLegacyPerUserZeusAppPath() : GetLegacyPerMachineZeusAppPath();
        }

        /// <summary>
        /// Suffix match only, ignoring case, so the agent file name in any folder matches.
        /// </summary>
        internal static bool IsWindowsAgentPath(string path)
            => path.EndsWith(AgentFileName, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Locates the macOS updater CLI. Checks both install folders — the current "UiPath" folder
        /// that the Installer pkg installs, and the "UiPath Connected" folder that the pre-removal
        /// connect pkg used — so machines with either layout can still be managed. Defaults to the
        /// current path when neither exists, matching where a fresh pkg install would land.
        /// </summary>
        internal static string GetMacOsCliPath(bool isPerUser, Func<string, bool> exists)
        {
            var applications = isPerUser
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Applications")
                : "/Applications";

            var candidates = MacOsInstallFolders
                .Select(folder => Path.Combine(applications, folder, UpdaterSubFolder, MacOsCliFileName))
                .ToArray();

            // exists is supplied by the caller; when nothing exists, the current-layout path is
            // returned.
            return candidates.FirstOrDefault(exists) ?? candidates[0];
        }

        internal static bool IsMacOsLegacyRootCliPath(string path)
            => path.Replace('\\', '/').EndsWith("/UiPath Connected/Updater/UiPath.Connected.MacOS.Updater.MacOsCli", StringComparison.Ordinal);

        private static string GetLegacyPerUserZeusAppPath()
        {
            // Per-user installs live under LocalApplicationData\Programs; per-machine installs
            // live under ProgramFiles. ProgramFiles depends on the process bitness.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs", RootFolder, UpdaterSubFolder, AgentFileName);
        }

        private static string GetLegacyPerMachineZeusAppPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    RootFolder, UpdaterSubFolder, AgentFileName);
        }
    }
}
