/*
 * Immutable results: UpdateCheckResult pairs a check outcome with an optional candidate platform,
 * and UpdatePassResult pairs a pass outcome with an optional check outcome, a final status and an
 * installer-error flag.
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

internal sealed class UpdatePassResult
{
    /// <summary>
    /// Only the outcome is required; the rest default to null or false.
    /// </summary>
    public UpdatePassResult(
        UpdatePassOutcome outcome,
        UpdateCheckOutcome? checkOutcome = null,
        PlatformStatus? finalStatus = null,
        bool errorFromInstaller = false)
    {
        Outcome = outcome;
        CheckOutcome = checkOutcome;
        FinalStatus = finalStatus;
        ErrorFromInstaller = errorFromInstaller;
    }

    public UpdatePassOutcome Outcome { get; }

    public UpdateCheckOutcome? CheckOutcome { get; }

    public PlatformStatus? FinalStatus { get; }

    public bool ErrorFromInstaller { get; }
}
