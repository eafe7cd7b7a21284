/*
 * Builds the fixed install paths of the updater agent, choosing the scope by the per-user flag.
 * The Windows executable lives under Program Files or under the user's local Programs folder. The
 * macOS CLI lives under /Applications or under the user's own Applications folder.
 */
using System;
using System.IO;

namespace UiPath.Connected.Updater.Api.Config;

internal class ZeusConventions
{
    private const string RootFolder = "UiPathPlatform";
    private const string UpdaterSubFolder = "Updater";
    private const string AgentFileName = "UiPath.Connected.Updater.App.exe";

    private const string MacOsInstallFolder = "UiPath Connected";
    private const string MacOsCliFileName = "UiPath.Connected.MacOS.Updater.MacOsCli";

    internal static string GetLegacyZeusAppPath(bool isPerUser)
        => isPerUser
            ? GetLegacyPerUserZeusAppPath()
            : GetLegacyPerMachineZeusAppPath();

    /// <summary>
    /// Matches only the file-name suffix, case-insensitively, so any path ending in
    /// UiPath.Connected.Updater.App.exe counts, whatever its folder.
    /// </summary>
    internal static bool IsWindowsAgentPath(string path)
        => path.EndsWith(AgentFileName, StringComparison.OrdinalIgnoreCase);

    // The per-user copy lives under the user's home folder, the per-machine copy under /Applications.
    internal static string GetMacOsCliPath(bool isPerUser)
        => isPerUser
            ? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Applications", MacOsInstallFolder, UpdaterSubFolder, MacOsCliFileName)
            : Path.Combine(
                "/Applications", MacOsInstallFolder, UpdaterSubFolder, MacOsCliFileName);

    /// <summary>
    /// For example, this yields
    /// LocalApplicationData\Programs\UiPathPlatform\Updater\UiPath.Connected.Updater.App.exe.
    /// </summary>
    private static string GetLegacyPerUserZeusAppPath()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", RootFolder, UpdaterSubFolder, AgentFileName);

    private static string GetLegacyPerMachineZeusAppPath()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), RootFolder, UpdaterSubFolder, AgentFileName);
}
