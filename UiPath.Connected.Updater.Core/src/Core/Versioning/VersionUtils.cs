/*
 * Compares version strings as NuGet semantic versions and reads the installed MSI version through
 * MsiVersion.
 */
using Microsoft.Extensions.Logging;
using NuGet.Versioning;
using UiPath.Connected.Updater.Client;

namespace UiPath.Connected.Updater.Core.Versioning
{
    public static class VersionUtils
    {
        /// <summary>
        /// A prerelease sorts below its release, so this sorts below 0.0.0.
        /// </summary>
        public const string LOWEST_VERSION = "0.0.0-0";
        /// <summary>
        /// Sets order to -1, 0 or 1 for A below, equal to or above B, comparing numerically, so
        /// 1.2.0 against 1.10.0 gives -1. Returns false with order 0 when either string fails to
        /// parse; only A is logged when both fail.
        /// </summary>
        public static bool TryCompare(string versionA, string versionB, out int order, ILogger logger)
        {
            order = 0;
            if (!SemanticVersion.TryParse(versionA, out var versionA_obj))
            {
                logger.LogError("{versionA} is not a valid Semantic Version", versionA);
                return false;
            }

            if (!SemanticVersion.TryParse(versionB, out var versionB_obj))
            {
                logger.LogError("{versionB} is not a valid Semantic Version", versionB);
                return false;
            }

            if (versionA_obj < versionB_obj)
            {
                order = -1;
            }
            else if (versionA_obj > versionB_obj)
            {
                order = 1;
            }

            return true;
        }

        public static string GetMsiVersion(bool perUser)
        {
            return MsiVersion.Read(perUser);
        }
    }
}
