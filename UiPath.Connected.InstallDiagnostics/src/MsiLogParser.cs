/*
 * Pulls the first INSTALLATION_ID value out of MSI log text. The regex skips optional quotes and
 * an opening brace, then captures the run of hex digits and dashes that follows;
 * ExtractInstallationId returns that run, or null when there is no match.
 */
using System.Text.RegularExpressions;

namespace UiPath.Connected.InstallDiagnostics
{
    public static class MsiLogParser
    {
        // MSI logs include UserArguments requests such as:
        // INSTALLATION_ID = "{9419b31f-be6f-4cec-8bef-a5fb45a1ec94}"
        // MSIINSTALLPERUSER = "1"
        private static readonly Regex InstallationIdRegex = new Regex("INSTALLATION_ID\\s*=\\s*['\"{]*([0-9a-fA-F-]+)['\"}]?", RegexOptions.Compiled);

        public static string ExtractInstallationId(string fileContent)
        {
            var match = InstallationIdRegex.Match(fileContent);
            if (!match.Success)
                return null;
            
            return match.Groups[1].Value;
        }
    }
}
