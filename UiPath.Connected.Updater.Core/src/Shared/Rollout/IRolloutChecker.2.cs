/*
 * Declares rollout gating of a platform install by installation id and percentage, in current and
 * legacy-hash forms.
 */
namespace UiPath.Connected.Updater.Shared.Rollout;

public interface IRolloutChecker
{
    bool CanInstallPlatform(string currentPlatformVersion, string installationId, int rolloutPercentage);

    bool CanInstallPlatformLegacyHash(string currentPlatformVersion, string installationId, int rolloutPercentage);
}
