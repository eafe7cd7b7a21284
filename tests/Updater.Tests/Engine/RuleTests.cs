/*
 * Pins down the updater's decision rules. UpdatePlanner is tested at three points of an update
 * pass: before the check, after it, and at its end through OutcomeOf, PlanLoopEnding and
 * PlanSyncEnding. Rollout admission, version ordering and channel-feed URL checks follow.
 * AutoUpdateSetting.Resolve is then run against a fake group policy. Last come the delay
 * coordinator and IMsiRetryCooldown from a composed provider, whose state the assertions change
 * step by step, so their order matters.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using UiPath.Connected.MacOS.Updater.MacOsHost;
using UiPath.Connected.Updater.Core.Delay;
using UiPath.Connected.Updater.Core.Engine;
using UiPath.Connected.Updater.Core.Platform;
using UiPath.Connected.Updater.Core.StateManagement;
using UiPath.Connected.Updater.Core.Versioning;
using UiPath.Connected.Updater.Shared;
using UiPath.Connected.Updater.Shared.GroupPolicy;
using UiPath.Connected.Updater.Shared.Rollout;
using Xunit;

namespace Updater.Tests.Engine;

public class RuleTests
{
    /// <summary>
    /// Fake IGroupPolicyService: only the auto-update flag and the channel can be set, and every
    /// other policy value reads as null.
    /// </summary>
    private sealed class Policy(bool? autoUpdateDisabled = null, string? channel = null) : IGroupPolicyService
    {
        public string? GetChannel() => channel;
        public string? GetDownloadRootLocation() => null;
        public int? GetMaxPostponeDays() => null;
        public string? GetMaxAllowedVersion() => null;
        public bool? GetAutoUpdateDisabled() => autoUpdateDisabled;
    }

    [Fact]
    public void PlannerBeforeTheCheck()
    {
        // Fills PreCheckFacts with defaults (not disabled, install tree present, a current
        // install, no staged target, aboveCap false), so each case names only the facts it
        // changes.
        PreCheckDecision Plan(UpdatePassTrigger trigger, bool disabled = false, bool treeMissing = false, bool hasCurrent = true, PlatformStatus? target = null, bool aboveCap = false)
            => UpdatePlanner.PlanBeforeCheck(new PreCheckFacts(trigger, disabled, treeMissing, hasCurrent, target, aboveCap)).Decision;

        // With the install tree missing, even a Manual pass is skipped.
        Assert.Equal(PreCheckDecision.SkipInstallTreeMissing, Plan(UpdatePassTrigger.Manual, treeMissing: true));
        // Disabled auto-update gates an Auto pass, but not when a Delayed target is already
        // staged, and not a Manual pass.
        Assert.Equal(PreCheckDecision.Gated, Plan(UpdatePassTrigger.Auto, disabled: true));
        Assert.Equal(PreCheckDecision.Check, Plan(UpdatePassTrigger.Auto, disabled: true, target: PlatformStatus.Delayed));
        Assert.Equal(PreCheckDecision.Check, Plan(UpdatePassTrigger.Manual, disabled: true));
        // A Manual pass with nothing currently installed is refused rather than checked.
        Assert.Equal(PreCheckDecision.RefuseNothingInstalled, Plan(UpdatePassTrigger.Manual, hasCurrent: false));
        // GoAhead and ChangeResume install a staged target that is UpdateReady or WaitingForUser,
        // while a Delayed target is not eligible for GoAhead.
        Assert.Equal(PreCheckDecision.InstallStagedTarget, Plan(UpdatePassTrigger.GoAhead, target: PlatformStatus.UpdateReady));
        Assert.Equal(PreCheckDecision.NoEligibleTarget, Plan(UpdatePassTrigger.GoAhead, target: PlatformStatus.Delayed));
        Assert.Equal(PreCheckDecision.InstallStagedTarget, Plan(UpdatePassTrigger.ChangeResume, target: PlatformStatus.WaitingForUser));
        // A target with aboveCap true is not eligible even when UpdateReady, and on an Auto pass
        // with a Delayed target above the cap the plan sets AbandonTarget.
        Assert.Equal(PreCheckDecision.NoEligibleTarget, Plan(UpdatePassTrigger.GoAhead, target: PlatformStatus.UpdateReady, aboveCap: true));
        Assert.True(UpdatePlanner.PlanBeforeCheck(new PreCheckFacts(UpdatePassTrigger.Auto, false, false, true, PlatformStatus.Delayed, true)).AbandonTarget);
    }

    [Fact]
    public void PlannerAfterTheCheckAndAtThePassEnd()
    {
        // Defaults: candidate NotInstalled, no staged target, no TargetVersusCandidate ordering,
        // not in-flight-only.
        PostCheckPlan Plan(UpdatePassTrigger trigger, UpdateCheckOutcome outcome, PlatformStatus? candidate = PlatformStatus.NotInstalled, PlatformStatus? target = null, int? order = null, bool inFlightOnly = false)
            => UpdatePlanner.PlanAfterCheck(new PostCheckFacts(trigger, inFlightOnly, outcome, candidate, target) { TargetVersusCandidate = order });

        Assert.Equal(PostCheckDecision.NothingToInstall, Plan(UpdatePassTrigger.Auto, UpdateCheckOutcome.UpToDate).Decision);
        Assert.Equal(PostCheckDecision.CheckFailed, Plan(UpdatePassTrigger.Auto, UpdateCheckOutcome.Failed).Decision);
        // UpdateAvailable with no candidate status is treated as a failed check.
        Assert.Equal(PostCheckDecision.CheckFailed, Plan(UpdatePassTrigger.Auto, UpdateCheckOutcome.UpdateAvailable, candidate: null).Decision);

        var auto = Plan(UpdatePassTrigger.Auto, UpdateCheckOutcome.UpdateAvailable);
        // An Auto pass with an available update installs the candidate without force, keeps any
        // staged target, allows updater updates and is not silent.
        Assert.Equal((PostCheckDecision.Install, InstallChoice.Candidate, false, false, true, false), (auto.Decision, auto.Platform, auto.ForceAllow, auto.CancelStagedTarget, auto.AllowUpdaterUpdates, auto.Silent));
        var manual = Plan(UpdatePassTrigger.Manual, UpdateCheckOutcome.UpdateAvailable, candidate: PlatformStatus.Error);
        // A Manual pass over a candidate in Error sets both ForceAllow and ForceRetry.
        Assert.True(manual.ForceAllow && manual.ForceRetry);
        // A Sync pass with a Delayed target ordered below the candidate (TargetVersusCandidate -1)
        // cancels the staged target, runs silently and disallows updater updates.
        var sync = Plan(UpdatePassTrigger.Sync, UpdateCheckOutcome.UpdateAvailable, target: PlatformStatus.Delayed, order: -1);
        Assert.True(sync.CancelStagedTarget && sync.Silent && !sync.AllowUpdaterUpdates);
        // The staged target is installed when it orders above the candidate (1), or at -1 when the
        // pass is in-flight-only; at -1 without that flag it is cancelled instead.
        Assert.Equal(InstallChoice.StagedTarget, Plan(UpdatePassTrigger.Auto, UpdateCheckOutcome.UpdateAvailable, target: PlatformStatus.Delayed, order: 1).Platform);
        Assert.Equal(InstallChoice.StagedTarget, Plan(UpdatePassTrigger.Auto, UpdateCheckOutcome.UpdateAvailable, target: PlatformStatus.Delayed, order: -1, inFlightOnly: true).Platform);
        Assert.True(Plan(UpdatePassTrigger.Auto, UpdateCheckOutcome.UpdateAvailable, target: PlatformStatus.Delayed, order: -1).CancelStagedTarget);

        // OutcomeOf maps a final platform status to the pass outcome, and UpdateReady counts as
        // not yet finished.
        Assert.Equal(UpdatePassOutcome.NotFinished, UpdatePlanner.OutcomeOf(PlatformStatus.UpdateReady));
        Assert.Equal(UpdatePassOutcome.Completed, UpdatePlanner.OutcomeOf(PlatformStatus.Completed));
        Assert.Equal(UpdatePassOutcome.Failed, UpdatePlanner.OutcomeOf(PlatformStatus.Error));
        // Restarting ends the loop, while WaitingForUser records a deferral.
        Assert.Equal(PassEndingEffect.StopLoop, UpdatePlanner.PlanLoopEnding(PlatformStatus.Restarting));
        Assert.Equal(PassEndingEffect.RecordDeferral, UpdatePlanner.PlanLoopEnding(PlatformStatus.WaitingForUser));
        // With the third argument true in both cases, a sync pass that found nothing after an
        // up-to-date check clears a stale target, and one left NotFinished with no check outcome
        // drops the rejected target.
        Assert.Equal(PassEndingEffect.ClearStaleTarget, UpdatePlanner.PlanSyncEnding(UpdatePassOutcome.NothingToInstall, UpdateCheckOutcome.UpToDate, true));
        Assert.Equal(PassEndingEffect.DropRejectedTarget, UpdatePlanner.PlanSyncEnding(UpdatePassOutcome.NotFinished, null, true));
    }

    [Fact]
    public void RolloutVersionAndFeedRules()
    {
        var rollout = new RolloutChecker();
        // With a rollout value of 30 and 1000 distinct machine ids, the admitted count must land
        // between 240 and 360, around 30 per cent; 0 admits none and 100 admits this machine.
        var admitted = Enumerable.Range(0, 1000).Count(i => rollout.CanInstallPlatform("2.0.0", $"machine-{i}", 30));
        Assert.InRange(admitted, 240, 360);
        Assert.False(rollout.CanInstallPlatform("2.0.0", "machine-1", 0));
        Assert.True(rollout.CanInstallPlatform("2.0.0", "machine-1", 100));

        // Components compare numerically: 1.2.0 orders below 1.10.0 because 2 < 10, where a plain
        // string comparison would put it above.
        Assert.True(VersionUtils.TryCompare("1.2.0", "1.10.0", out var order, NullLogger.Instance));
        Assert.Equal(-1, order);
        // A release orders above its own beta prerelease, and an unparsable side makes TryCompare
        // return false.
        Assert.True(VersionUtils.TryCompare("1.0.0", "1.0.0-beta", out order, NullLogger.Instance));
        Assert.Equal(1, order);
        Assert.False(VersionUtils.TryCompare("1.0", "not-a-version", out order, NullLogger.Instance));

        // https and file URLs are accepted; ftp, a fragment, a relative path and a 530-character
        // URL are rejected.
        Assert.True(ChannelFeedRules.IsWellFormedChannelsUrl("https://feed.example/channels.json"));
        Assert.True(ChannelFeedRules.IsWellFormedChannelsUrl("file:///srv/feed/channels.json"));
        Assert.False(ChannelFeedRules.IsWellFormedChannelsUrl("ftp://feed.example/channels.json"));
        Assert.False(ChannelFeedRules.IsWellFormedChannelsUrl("https://feed.example/c.json#x"));
        Assert.False(ChannelFeedRules.IsWellFormedChannelsUrl("relative/channels.json"));
        Assert.False(ChannelFeedRules.IsWellFormedChannelsUrl("https://h/" + new string('a', 520)));
    }

    [Fact]
    public void AutoUpdateSettingResolvesPolicyThenConfigurationThenChannel()
    {
        TestEnvironment.NewHome();
        using var provider = MacOsUpdaterComposition.CreateServiceProvider(new Configuration("LTS-2025", null, "http://h/c.json"), perUser: true);
        var configuration = provider.GetRequiredService<IConfigurationProvider>();

        // With no policy, the configured LTS-2025 channel supplies the value (ChannelDefault); a
        // policy value overrides it; a policy channel of Stable gives false from Default, taking
        // precedence over the configured channel.
        Assert.Equal(new AutoUpdateSetting(true, AutoUpdateDisabledSource.ChannelDefault), AutoUpdateSetting.Resolve(new Policy(), configuration));
        Assert.Equal(new AutoUpdateSetting(false, AutoUpdateDisabledSource.GroupPolicy), AutoUpdateSetting.Resolve(new Policy(autoUpdateDisabled: false), configuration));
        Assert.Equal(new AutoUpdateSetting(false, AutoUpdateDisabledSource.Default), AutoUpdateSetting.Resolve(new Policy(channel: "Stable"), configuration));

        // An explicit AutoUpdateDisabled in configuration is used over the Stable channel's
        // default.
        configuration.SetConfiguration(new Configuration("Stable", null, "http://h/c.json") { AutoUpdateDisabled = true });
        Assert.Equal(new AutoUpdateSetting(true, AutoUpdateDisabledSource.Configuration), AutoUpdateSetting.Resolve(new Policy(), configuration));
    }

    [Fact]
    public void DelayAndRetryCooldownFollowTheirState()
    {
        TestEnvironment.NewHome();
        using var provider = MacOsUpdaterComposition.CreateServiceProvider(null, perUser: true);

        var delay = provider.GetRequiredService<IDelayCoordinator>();
        // EnableDelay blocks proceeding and allows postponing, and the next forced upgrade date
        // lies about a day ahead (the window is 23 to 25 hours).
        Assert.True(delay.CanProceed());
        delay.EnableDelay();
        Assert.False(delay.CanProceed());
        Assert.True(delay.CanPostponeUpgrade());
        Assert.InRange(delay.GetNextForcedUpgradeDate(), DateTime.UtcNow.AddHours(23), DateTime.UtcNow.AddHours(25));
        // ForceAllow lets the pass proceed and removes postponing until AllowPostponeUpdgrade
        // restores it.
        delay.ForceAllow();
        Assert.True(delay.CanProceed());
        Assert.False(delay.CanPostponeUpgrade());
        delay.AllowPostponeUpdgrade();
        Assert.True(delay.CanPostponeUpgrade());

        var cooldown = provider.GetRequiredService<IMsiRetryCooldown>();
        // A failure blocks retries for that version only; ForceRetry grants a single retry, after
        // which 2.0.0 is blocked again.
        cooldown.RecordFailure("2.0.0");
        Assert.False(cooldown.CanRetry("2.0.0"));
        Assert.True(cooldown.CanRetry("2.0.1"));
        cooldown.ForceRetry();
        Assert.True(cooldown.CanRetry("2.0.0"));
        Assert.False(cooldown.CanRetry("2.0.0"));
        // Failures accumulate per version (2 after the second RecordFailure), and Reset lifts the
        // block.
        cooldown.RecordFailure("2.0.0");
        Assert.Equal(2, cooldown.GetFailureCount("2.0.0"));
        cooldown.Reset("2.0.0");
        Assert.True(cooldown.CanRetry("2.0.0"));
    }
}
