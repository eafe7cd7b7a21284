/*
 * Pulls the INSTALLATION_ID value from MSI log text, returning the first match's hex-and-hyphen
 * run without quotes or braces, or null when absent.
 */
using System.Text.RegularExpressions;

namespace UiPath.Connected.InstallDiagnostics;

public static class MsiLogParser
{
    private static readonly Regex InstallationIdRegex = new(
        @"INSTALLATION_ID\s*=\s*['""{]?([0-9a-fA-F\-]+)['""}]?",
        RegexOptions.Compiled);
    
    public static string? ExtractInstallationId(string fileContent)
    {
        var match = InstallationIdRegex.Match(fileContent);
        if (match.Success)
        {
            return match.Groups[1].Value;
        }
        return null;
    }
}
