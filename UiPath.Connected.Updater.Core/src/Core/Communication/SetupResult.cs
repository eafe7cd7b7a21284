/*
 * Lists the outcomes that setup commands and platform install steps report.
 */
namespace UiPath.Connected.Updater.Core.Communication;

public enum SetupResult
{
    Success,
    Delay,
    AsyncDownload,
    Failed,
    UpdateReady,
    InstallerFailed,
    DeferredNobodyPresent
}
