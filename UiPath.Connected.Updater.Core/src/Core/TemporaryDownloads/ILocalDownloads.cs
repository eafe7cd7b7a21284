/*
 * Declares local download paths keyed by package name, plus presence checks and removal.
 */
namespace UiPath.Connected.Updater.Core.TemporaryDownloads;

public interface ILocalDownloads
{
    string GetLocalDownloadPath(string packageName);
    bool IsDownloaded(string packageName);
    void RemoveDownloadedFile(string packageName);
}
