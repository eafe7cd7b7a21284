/*
 * Bundles a trigger and five platform and setting facts into one immutable value with value
 * equality.
 */
using UiPath.Connected.Updater.Core.Platform;

namespace UiPath.Connected.Updater.Core.Engine;

internal readonly record struct PreCheckFacts(
    UpdatePassTrigger Trigger,
    bool AutoUpdateDisabled,
    bool InstallTreeMissing,
    bool HasCurrent,
    PlatformStatus? TargetStatus,
    bool TargetAboveCap);
