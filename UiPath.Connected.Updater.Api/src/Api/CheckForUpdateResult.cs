/*
 * Immutable result pairing an update-check outcome with the available version string.
 */
namespace UiPath.Connected.Updater.Api
{
    public sealed class CheckForUpdateResult
    {
        public CheckForUpdateOutcome Outcome { get; init; }

        public string AvailableVersion { get; init; }
    }
}
