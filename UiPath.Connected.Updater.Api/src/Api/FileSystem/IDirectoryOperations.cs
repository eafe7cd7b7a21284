/*
 * Directory create, delete, existence check and entry listing, exposed as an interface.
 */
namespace UiPath.Connected.Updater.Api.FileSystem;

public interface IDirectoryOperations
{
    void CreateDirectory(string path);
    void Delete(string path);
    bool Exists(string path);
    IEnumerable<string> EnumerateFileSystemEntries(string path);
}
