/*
 * What started an update pass: automatic, manual, sync, go-ahead or change resume.
 */
namespace UiPath.Connected.Updater.Core.Engine;

internal enum UpdatePassTrigger
{
    Auto,
    Manual,
    Sync,
    GoAhead,
    ChangeResume
}
