using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using UiPath.Connected.Updater.Client;

namespace UiPath.Connected.MacOS.Updater.MacOsHost;

/// <summary>
/// Read-only pkg-receipt access for macOS: queries <c>pkgutil --pkg-info</c> for an installed
/// package's version, adding <c>--volume $HOME</c> for per-user installs.
/// </summary>
public static class MacOsPkgReceipt
{
    public const string UpdaterPkgIdentifier = "com.uipath.connected.updater";

    /// <summary>
    /// Returns the token from the first line of the form "version: X". For example, "version:
    /// 1.2.3" gives "1.2.3", while "version: 1 2" matches nothing and gives an empty string.
    /// </summary>
    public static string ParseVersion(string pkgutilOutput)
    {
        if (string.IsNullOrEmpty(pkgutilOutput))
            return string.Empty;

        var match = VersionLine.Match(pkgutilOutput);
        return match.Success ? match.Groups[1].Value : string.Empty;
    }

    /// <summary>
    /// Reads the package's installed version from its receipt via <c>pkgutil --pkg-info</c>.
    /// Returns an empty string when the query fails or no version line is found.
    /// </summary>
    public static string ReadInstalledVersion(bool perUser, string pkgIdentifier)
    {
        try
        {
            var startInfo = new ProcessStartInfo("pkgutil")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            if (perUser)
            {
                // --volume and the home directory go before --pkg-info so per-user receipts are
                // looked up on the user's volume.
                startInfo.ArgumentList.Add("--volume");
                startInfo.ArgumentList.Add(Environment.GetEnvironmentVariable("HOME") ?? "/");
            }
            startInfo.ArgumentList.Add("--pkg-info");
            startInfo.ArgumentList.Add(pkgIdentifier);

            using var process = Process.Start(startInfo);
            if (process is null)
                return string.Empty;
            // Standard output is read to the end before WaitForExit, so a full pipe buffer cannot
            // stall the child.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // A nonzero exit, for example when the package is not installed, yields an empty
            // string.
            return process.ExitCode == 0 ? ParseVersion(output) : string.Empty;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Multiline lets ^ and $ match at each line. The trailing \s* also absorbs a carriage return.
    /// </summary>
    private static readonly Regex VersionLine = new("^\\s*version:\\s*(\\S+)\\s*$", RegexOptions.Multiline);
}
