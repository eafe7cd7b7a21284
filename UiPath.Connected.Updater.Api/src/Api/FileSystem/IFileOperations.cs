/*
 * File delete, read-only open, open by FileMode, and existence check, as an interface.
 */
namespace UiPath.Connected.Updater.Api.FileSystem;

public interface IFileOperations
{
    void Delete(string path);
    Stream OpenRead(string path);
    Stream Open(string path, FileMode mode);
    bool Exists(string path);
}
