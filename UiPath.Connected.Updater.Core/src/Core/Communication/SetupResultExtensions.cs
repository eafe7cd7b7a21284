/*
 * Treats Failed and InstallerFailed as failures; every other SetupResult is not a failure.
 */
namespace UiPath.Connected.Updater.Core.Communication;

public static class SetupResultExtensions
{
    public static bool IsFailure(this SetupResult result)
        => result == SetupResult.Failed || result == SetupResult.InstallerFailed;
}
