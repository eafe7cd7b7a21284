/*
 * Declares locating, checking and removing downloaded files by package name.
 */
namespace UiPath.Connected.Updater.Core.TemporaryDownloads;

public interface ILocalDownloads
{
    string GetLocalDownloadPath(string packageName);
    bool IsDownloaded(string packageName);
    void RemoveDownloadedFile(string packageName);
}
