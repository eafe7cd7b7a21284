/*
 * Hashes the UTF-8 concatenation of target version and installation id with SHA-256, reads the
 * first four bytes big-endian and maps them to a bucket from 1 to 100, so each installation gets a
 * stable answer per version.
 */
using System.Security.Cryptography;
using System.Text;

namespace UiPath.Connected.Updater.Shared.Rollout
{
    internal class RolloutChecker : IRolloutChecker
    {
        public bool CanInstallPlatform(string targetPlatformVersion, string installationId, int rolloutPercentage)
        {
            var input = targetPlatformVersion + installationId;

            using (var sha256 = SHA256.Create())
            {
                byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(input));
                uint value = (uint)(hashBytes[0] << 24 | hashBytes[1] << 16 | hashBytes[2] << 8 | hashBytes[3]);
                // A value of 250 gives bucket 51, which is allowed at 51 percent or more.
                return (value % 100 + 1) <= rolloutPercentage;
            }
        }

        public bool CanInstallPlatformLegacyHash(string targetPlatformVersion, string installationId, int rolloutPercentage)
        {
            return CanInstallPlatform(targetPlatformVersion, installationId, rolloutPercentage);
        }
    }
}
