/*
 * Kinds of engine work, with Other covering anything not listed.
 */
namespace UiPath.Connected.Updater.Core.Engine;

internal enum WorkKind
{
    LoopPass,
    SyncPass,
    Check,
    FirstInstall,
    GoAhead,
    Uninstall,
    Change,
    Other,
}
