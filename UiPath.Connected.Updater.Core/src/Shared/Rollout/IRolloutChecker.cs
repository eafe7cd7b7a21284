namespace UiPath.Connected.Updater.Shared.Rollout
{
    public interface IRolloutChecker
    {
        /// <summary>
        /// Checks if a platform update can be installed considering the rollout percentage of each platform.
        /// </summary>
        /// <param name="currentPlatformVersion">The version of the platform to be updated to.</param>
        /// <param name="installationId">A unique installation ID.</param>
        /// <param name="rolloutPercentage">Current platform rollout percentage.</param>
        /// <returns>
        /// <c>true</c> if the platform can be installed based on the rollout percentage.
        /// <c>false</c> if the rollout percentage doesn't allow the installation because it's lower.
        /// </returns>
        bool CanInstallPlatform(string currentPlatformVersion, string? installationId, int rolloutPercentage);

        /// <summary>
        /// Takes the same inputs as CanInstallPlatform but buckets the installation with the legacy
        /// hash, so the two can answer differently. installationId may be null.
        /// </summary>
        bool CanInstallPlatformLegacyHash(string currentPlatformVersion, string? installationId, int rolloutPercentage);
    }
}
