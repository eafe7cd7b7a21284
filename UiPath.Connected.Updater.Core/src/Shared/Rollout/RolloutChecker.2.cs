using System.Security.Cryptography;
using System.Text;

namespace UiPath.Connected.Updater.Shared.Rollout
{
    /// <summary>
    /// Deterministic staged-rollout gate: the same version and installation id always yield the
    /// same decision.
    /// </summary>
    internal class RolloutChecker : IRolloutChecker
    {
        /// <summary>
        /// Determines if a User is eligible to install the provided Platform version.
        /// The installation is allowed for the percentage of users specified in the rollout.
        /// Same Platform, same User must always return the same path.
        ///
        /// The User is relativly defined by the installation, so if the user wants to be eligible
        /// again, it only needs to make the uninstall/install process.
        /// </summary>
        public bool CanInstallPlatform(string targetPlatformVersion, string installationId, int rolloutPercentage)
        {
            // Combine the Platform version with the InstallationId to have a unique, but
            // consistet, value based on which we can calculate a hash.
            string combinedVersionAndId = targetPlatformVersion + installationId;

            bool canInstall;

            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] combinedHashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(combinedVersionAndId));

                // Takes the first 4 bytes of the hash and converts them to an unsigned 32-bit integer.
                // Then it scales this value down to a number between 1 and 100 using the modulo operator,
                // and checks if this scaled value is less than or equal to the given rollout percentage.
                uint combinedScaledDownValue = (uint)(combinedHashBytes[0] << 24 | combinedHashBytes[1] << 16 | combinedHashBytes[2] << 8 | combinedHashBytes[3]) % 100 + 1;

                // A percentage of 0 or below never passes; 100 or above always passes.
                canInstall = combinedScaledDownValue <= rolloutPercentage;
            }

            return canInstall;
        }

        /// <summary>
        /// Currently gives exactly the same answer as CanInstallPlatform.
        /// </summary>
        public bool CanInstallPlatformLegacyHash(string targetPlatformVersion, string installationId, int rolloutPercentage)
        {
            return CanInstallPlatform(targetPlatformVersion, installationId, rolloutPercentage);
        }
    }
}
