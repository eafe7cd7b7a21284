using System.Diagnostics.CodeAnalysis;
using UiPath.Connected.Updater.Core.Platform;

namespace UiPath.Connected.Updater.Core.Engine;

/// <summary>
/// Everything the planner needs to know about the finished check: what raised the pass,
/// what the check found, where the candidate and the staged target stand, and how the
/// target compares with the candidate.
/// </summary>
[ExcludeFromCodeCoverage]
internal record struct PostCheckFacts(
    UpdatePassTrigger Trigger,
    bool FinishInFlightOnly,
    UpdateCheckOutcome CheckOutcome,
    PlatformStatus? CandidateStatus,
    PlatformStatus? TargetStatus,
    int? TargetVersusCandidate = null);

/// <summary>
/// What should happen before the update check runs, given the trigger and what the
/// platform is already waiting on. Pure.
/// </summary>
[ExcludeFromCodeCoverage]
internal readonly record struct PreCheckPlan(
    PreCheckDecision Decision,
    bool AbandonTarget,
    bool FinishInFlightOnly);

/// <summary>
/// What should happen once the check has been read and the freshly staged target is
/// known, given what it found and what raised the pass. Pure.
/// </summary>
[ExcludeFromCodeCoverage]
internal readonly record struct PostCheckPlan(
    PostCheckDecision Decision,
    InstallChoice Platform,
    bool CancelStagedTarget,
    bool ForceAllow,
    bool ForceRetry,
    bool PrepareUnattendedInstall,
    bool AllowUpdaterUpdates,
    bool Silent);

/// <summary>
/// Decides what each update pass should do once it is running and what a completed pass
/// signals to whatever owns it. No member reads anything it was not handed, logs, touches
/// version state, starts a task or changes a timer, which is why it is testable with
/// nothing but plain arguments.
/// </summary>
[ExcludeFromCodeCoverage]
internal static class UpdatePlanner
{
    /// <summary>
    /// Decides what an update pass does before it runs. Pure, no comparisons beyond what the
    /// caller has already resolved.
    /// </summary>
    /// <remarks>
    /// A pass raised to go ahead or to resume judges from what the platform is waiting on rather
    /// than from a new check, while a manual pass refuses when there is nothing installed at all.
    /// </remarks>
    public static PreCheckPlan PlanBeforeCheck(PreCheckFacts facts)
    {
        // Only a periodic pass is held back by disabled auto-update; every other trigger leaves
        // this false.
        var finishInFlightOnly = facts.Trigger == UpdatePassTrigger.Auto
                                 && facts.AutoUpdateDisabled;

        // Checked before everything else, so a missing install tree never abandons a staged
        // target, even one above the cap.
        if (facts.InstallTreeMissing)
            return new PreCheckPlan(PreCheckDecision.SkipInstallTreeMissing,
                                    AbandonTarget: false,
                                    finishInFlightOnly);

        // A staged target above the configured cap is abandoned and no longer counts as a candidate.
        var targetAboveCap = facts.HasCurrent
                             && facts.TargetStatus.HasValue
                             && facts.TargetAboveCap;

        var abandonTarget = targetAboveCap;
        // Clearing the candidate makes every later status test treat an over-cap target as if
        // nothing were staged.
        var candidate = targetAboveCap ? null : facts.TargetStatus;

        // GoAhead and ChangeResume return here, so disabled auto-update never gates them and a
        // manual refusal never applies.
        if (facts.Trigger is UpdatePassTrigger.GoAhead or UpdatePassTrigger.ChangeResume)
        {
            // GoAhead needs a target that is ready; ChangeResume needs one that was delayed or
            // left waiting for the user.
            var ready = facts.Trigger == UpdatePassTrigger.GoAhead
                            ? candidate == PlatformStatus.UpdateReady
                            : candidate is PlatformStatus.Delayed or PlatformStatus.WaitingForUser;

            return new PreCheckPlan(ready
                                        ? PreCheckDecision.InstallStagedTarget
                                        : PreCheckDecision.NoEligibleTarget,
                                    abandonTarget,
                                    finishInFlightOnly);
        }

        var pendingExpiredDelay = candidate is PlatformStatus.Delayed or PlatformStatus.WaitingForUser;

        // A periodic pass with auto-update disabled still checks when a delayed or waiting target
        // sits on an installed platform, so that in-flight work can finish.
        if (!(pendingExpiredDelay && facts.HasCurrent) && finishInFlightOnly)
            return new PreCheckPlan(PreCheckDecision.Gated, abandonTarget, finishInFlightOnly);

        // Reached by a manual pass only after the gate, which never blocks manual passes because
        // finishInFlightOnly is periodic-only.
        if (facts.Trigger == UpdatePassTrigger.Manual && !facts.HasCurrent)
            return new PreCheckPlan(PreCheckDecision.RefuseNothingInstalled, abandonTarget, finishInFlightOnly);

        return new PreCheckPlan(PreCheckDecision.Check, abandonTarget, finishInFlightOnly);
    }

    /// <summary>
    /// Decides what the pass does once the check has been read and the freshly staged target
    /// is known. Pure.
    /// </summary>
    /// <remarks>
    /// A Sync pass cancels a staged target that does not match the candidate. Otherwise a staged
    /// target is installed when it is newer, when its comparison is unknown, or when it is older
    /// and only in-flight work is to be finished; an older target is cancelled in any other case.
    /// </remarks>
    public static PostCheckPlan PlanAfterCheck(PostCheckFacts facts)
    {
        // Either outcome without a candidate status falls to the default and reports instead of
        // installing; the returned plan leaves every other field at its default.
        switch (facts.CheckOutcome)
        {
            case UpdateCheckOutcome.UpdateAvailable when facts.CandidateStatus.HasValue:
            case UpdateCheckOutcome.NoPlatformInstalled when facts.CandidateStatus.HasValue:
                break;
            default:
                return new PostCheckPlan
                {
                    Decision = facts.CheckOutcome == UpdateCheckOutcome.UpToDate
                                   ? PostCheckDecision.NothingToInstall
                                   : PostCheckDecision.CheckFailed,
                };
        }

        var platform = InstallChoice.Candidate;
        var cancelStagedTarget = false;

        if (facts.TargetStatus.HasValue)
        {
            var comparison = facts.TargetVersusCandidate;

            // In C# a null comparison is also != 0, so a Sync pass cancels a target whose order is
            // unknown as well as one that differs.
            if (facts.Trigger == UpdatePassTrigger.Sync && comparison != 0)
            {
                cancelStagedTarget = true;
            }
            else if (comparison is null
                     || comparison > 0
                     || comparison < 0 && facts.FinishInFlightOnly)
            {
                platform = InstallChoice.StagedTarget;
            }
            else if (comparison < 0)
            {
                // Only an older target is cancelled, and only when the pass is not limited to
                // finishing in-flight work.
                cancelStagedTarget = true;
            }
        }

        // Every trigger but Auto counts as self-raised and gets forced permission.
        var isSelfRaised = facts.Trigger != UpdatePassTrigger.Auto;

        // Retry and unattended preparation follow the status of whichever platform will actually
        // be installed.
        var terminal = platform == InstallChoice.StagedTarget
                           ? facts.TargetStatus
                           : facts.CandidateStatus;

        return new PostCheckPlan(PostCheckDecision.Install,
                                 platform,
                                 cancelStagedTarget,
                                 ForceAllow: isSelfRaised,
                                 ForceRetry: isSelfRaised && terminal == PlatformStatus.Error,
                                 PrepareUnattendedInstall: isSelfRaised && terminal == PlatformStatus.UpdateReady,
                                 AllowUpdaterUpdates: facts.Trigger != UpdatePassTrigger.Sync,
                                 Silent: facts.Trigger == UpdatePassTrigger.Sync);
    }

    /// <summary>
    /// The plan a pass takes when it is installing an update staged earlier rather than checking
    /// for one. The staged target is installed with forced permission, and a ready target gets the
    /// unattended install preparation.
    /// </summary>
    public static PostCheckPlan PlanStagedInstall(PlatformStatus targetStatus)
        => new(PostCheckDecision.Install,
               InstallChoice.StagedTarget,
               CancelStagedTarget: false,
               ForceAllow: true,
               ForceRetry: false,
               PrepareUnattendedInstall: targetStatus == PlatformStatus.UpdateReady,
               AllowUpdaterUpdates: false,
               Silent: false);

    /// <summary>
    /// Statuses an update pass stops on without the platform having reached its very last step.
    /// </summary>
    public static bool IsUnfinished(PlatformStatus status)
        => status is PlatformStatus.Delayed
                      or PlatformStatus.Restarting
                      or PlatformStatus.WaitingForUser
                      or PlatformStatus.Downloading
                      or PlatformStatus.UpdateReady;

    /// <summary>
    /// The outcome a pass's own final status settles on.
    /// </summary>
    public static UpdatePassOutcome OutcomeOf(PlatformStatus finalStatus)
        => IsUnfinished(finalStatus) ? UpdatePassOutcome.NotFinished
           : finalStatus == PlatformStatus.Completed ? UpdatePassOutcome.Completed
           : UpdatePassOutcome.Failed;

    /// <summary>What a launcher's own loop should do once a pass of its ends.</summary>
    public static PassEndingEffect PlanLoopEnding(PlatformStatus? finalStatus)
        => finalStatus switch
        {
            PlatformStatus.Restarting               => PassEndingEffect.StopLoop,
            PlatformStatus.Delayed                  => PassEndingEffect.EnableDelay,
            PlatformStatus.WaitingForUser           => PassEndingEffect.RecordDeferral,
            _                                        => PassEndingEffect.None,
        };

    /// <summary>What a Sync pass's own ending should do about a target it was handed back.</summary>
    public static PassEndingEffect PlanSyncEnding(UpdatePassOutcome outcome,
                                                  UpdateCheckOutcome? checkOutcome,
                                                  bool hasTarget)
    {
        // With no target handed back there is nothing to clear or drop, whatever the outcome.
        if (!hasTarget)
            return PassEndingEffect.None;

        // Only an up-to-date check marks the target stale; NothingToInstall from any other check
        // outcome keeps it.
        if (outcome == UpdatePassOutcome.NothingToInstall
            && checkOutcome == UpdateCheckOutcome.UpToDate)
            return PassEndingEffect.ClearStaleTarget;

        // Completed and Failed passes leave the target as it is.
        return outcome == UpdatePassOutcome.NotFinished
                   ? PassEndingEffect.DropRejectedTarget
                   : PassEndingEffect.None;
    }
}
