/*
 * Compares version strings as semantic versions and exposes a lowest-version constant.
 */
using NuGet.Versioning;
using Microsoft.Extensions.Logging;

namespace UiPath.Connected.Updater.Core.Versioning;

public static class VersionUtils
{
    /// <summary>
    /// Sorts below 0.0.0 and every later version, since a prerelease precedes its release.
    /// </summary>
    public const string LOWEST_VERSION = "0.0.0-0";

    public static bool TryCompare(string versionA, string versionB, out int order, ILogger logger)
    {
        // Order stays 0 when either string fails to parse, so check the return value. For example,
        // "1.2.3" against "1.10.0" gives -1 because parts compare numerically.
        order = 0;
        if (!SemanticVersion.TryParse(versionA, out var semVersionA))
        {
            logger.LogError("{versionA} is not a valid Semantic Version", versionA);
            return false;
        }
        if (!SemanticVersion.TryParse(versionB, out var semVersionB))
        {
            logger.LogError("{versionB} is not a valid Semantic Version", versionB);
            return false;
        }

        if (semVersionA < semVersionB)
        {
            order = -1;
        }
        else if (semVersionA > semVersionB)
        {
            order = 1;
        }

        return true;
    }

    public static string? GetMsiVersion(bool perUser) => throw new PlatformNotSupportedException("Registry-based updater version lookup is not supported on this platform.");
}
