using System;
using System.Globalization;
using UiPath.Connected.Updater.Observability.Logging;
using UiPath.Connected.Updater.Shared;

namespace UiPath.Connected.MacOS.Updater.MacOsCli
{
    /// <summary>
    /// The user-facing messages behind the CLI's exit codes: what a given number means and where to look
    /// for details.
    /// </summary>
    internal static class CliMessages
    {
        /// <summary>The hint that the wait ran out with no reply on the pipe.</summary>
        internal const string NoReply =
            "The updater daemon did not reply before the wait ended.";

        /// <summary>The hint that a command was handed off and runs in the background.</summary>
        internal const string SentInBackground =
            "Command sent to the updater daemon, which runs it in the background. " +
            "Add -wait to wait for its result.";

        /// <summary>
        /// Whether a reply code reads as a failure: an error by the shared <see cref="ExitCodes"/>, plus the
        /// installer error code 80.
        /// </summary>
        internal static bool IsFailure(int code) =>
            ((ExitCodes)code).IsError() || code == UpdaterLocalExitCodes.INSTALLER_ERROR;

        /// <summary>
        /// The code rendered for a person: the raw number plus its name when it has one, e.g. <c>0 (NoError)</c>.
        /// Codes without a name stay as plain numbers.
        /// </summary>
        internal static string DescribeExitCode(int code)
        {
            var numeric = code.ToString(CultureInfo.InvariantCulture);
            string name = code switch
            {
                // The installer codes sit above the shared exit codes and carry their own names.
                UpdaterLocalExitCodes.INSTALLER_ERROR => "INSTALLER_ERROR",
                UpdaterLocalExitCodes.INSTALL_TIMEOUT => "INSTALL_TIMEOUT",
                UpdaterLocalExitCodes.FIRST_INSTALL_PENDING => "FIRST_INSTALL_PENDING",
                UpdaterLocalExitCodes.ENGINE_BUSY_PROBE => "ENGINE_BUSY_PROBE",
                _ => ((ExitCodes)code).ToString(),
            };
            // An enum value with no name formats as its number. An equal string therefore marks an
            // unnamed code: 0 becomes "0 (NoError)", while an unnamed value stays bare.
            return name == numeric ? numeric : numeric + " (" + name + ")";
        }

        internal static string InvalidCommand(string commandLine) =>
            "Invalid command: " + commandLine + ". Run with 'help' to list the commands.";

        /// <summary>
        /// The perUser flag picks which log directory the hint points to.
        /// </summary>
        internal static string CommandFailed(int code, bool perUser) =>
            "Command failed (exit code " + DescribeExitCode(code) + ")." + SeeLogs(perUser);

        internal static string CommandThrew(Exception ex) =>
            "Command failed: " + ex.Message + ". See the logs in "
            + MacOsLogPaths.Resolve(null) + " for details.";

        /// <summary>The result line shown when a reply carries only a code.</summary>
        internal static string Result(int code) => "Result: " + DescribeExitCode(code);

        /// <summary>
        /// Resolving the log directory may throw. The failure line must still be written, so any
        /// exception falls back to a generic pointer.
        /// </summary>
        private static string SeeLogs(bool perUser)
        {
            try
            {
                return " See the logs in " + MacOsLogPaths.GetLogDirectory(perUser) + " for details.";
            }
            catch
            {
                return " See the updater logs for details.";
            }
        }
    }
}
