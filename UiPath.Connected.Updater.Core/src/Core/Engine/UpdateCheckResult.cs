/*
 * Immutable pair of an update-check outcome and an optional candidate platform, which is null when
 * none is given.
 */
using UiPath.Connected.Updater.Core.Platform;

namespace UiPath.Connected.Updater.Core.Engine;

public sealed class UpdateCheckResult
{
    public UpdateCheckResult(UpdateCheckOutcome outcome, IPlatform? candidate = null)
    {
        Outcome = outcome;
        Candidate = candidate;
    }

    public UpdateCheckOutcome Outcome { get; }
    public IPlatform? Candidate { get; }
}
