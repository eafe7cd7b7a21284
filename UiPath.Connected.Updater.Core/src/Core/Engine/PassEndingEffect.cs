/*
 * Lists side effects an update pass can end with; being a plain enum, it holds one value at a
 * time.
 */
namespace UiPath.Connected.Updater.Core.Engine;

internal enum PassEndingEffect
{
    None,
    StopLoop,
    EnableDelay,
    RecordDeferral,
    DropRejectedTarget,
    ClearStaleTarget
}
