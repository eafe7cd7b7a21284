using System;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace UiPath.Connected.MacOS.Updater.MacOsHost
{
    /// <summary>
    /// Reads an installed package's version from its pkg receipt.
    /// <para>
    /// <c>pkgutil --pkg-info</c> output is <c>package-id: x / version: y / …</c> — one
    /// <c>key: value</c> per line.
    /// </para>
    /// </summary>
    public static class MacOsPkgReceipt
    {
        // The updater's pkg identifier.
        public const string UpdaterPkgIdentifier = "com.uipath.connected.updater";

        /// <summary>
        /// Multiline anchoring matches the version line anywhere in the output. Only the first
        /// whitespace-free token is captured, and trailing spaces are allowed.
        /// </summary>
        private static readonly Regex VersionLine = new(@"^\s*version:\s*(\S+)\s*$", RegexOptions.Multiline);

        /// <summary>Parses the <c>version:</c> line out of
        /// <c>pkgutil --pkg-info</c> output; empty when absent.</summary>
        public static string ParseVersion(string? pkgutilOutput)
        {
            if (string.IsNullOrEmpty(pkgutilOutput))
                return string.Empty;
            var match = VersionLine.Match(pkgutilOutput);
            // For example, the output "package-id: x\nversion: 1.2.3\n" yields "1.2.3".
            return match.Success ? match.Groups[1].Value : string.Empty;
        }

        /// <summary>
        /// Runs <c>pkgutil --pkg-info &lt;id&gt;</c> and returns its version. In per-user mode the
        /// receipt database on the home volume is queried via <c>--volume $HOME</c>.
        /// Returns empty when the pkg isn't installed or pkgutil fails.
        /// </summary>
        public static string ReadInstalledVersion(bool perUser, string pkgIdentifier)
        {
            try
            {
                // ArgumentList, not a hand-quoted Arguments string.
                var start = new ProcessStartInfo("pkgutil") { RedirectStandardOutput = true, UseShellExecute = false };
                if (perUser)
                {
                    start.ArgumentList.Add("--volume");
                    // If HOME is unset, the root volume is queried instead.
                    start.ArgumentList.Add(Environment.GetEnvironmentVariable("HOME") ?? "/");
                }
                start.ArgumentList.Add("--pkg-info");
                start.ArgumentList.Add(pkgIdentifier);

                using var process = Process.Start(start);
                if (process is null)
                    return string.Empty;

                // Stdout is read fully before WaitForExit, so a full pipe cannot block pkgutil and
                // deadlock the wait.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // A non-zero exit, such as an unknown package id, yields an empty version even if
                // some output was produced.
                return process.ExitCode == 0 ? ParseVersion(output) : string.Empty;
            }
            catch (Exception)
            {
                // A failure to launch pkgutil or read its output is reported as an empty version
                // rather than thrown.
                return string.Empty;
            }
        }
    }
}
