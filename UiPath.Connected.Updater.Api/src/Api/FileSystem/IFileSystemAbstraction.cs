/*
 * Groups the file and directory operation interfaces under one injectable object.
 */
namespace UiPath.Connected.Updater.Api.FileSystem;

public interface IFileSystemAbstraction
{
    IFileOperations File { get; }
    IDirectoryOperations Directory { get; }
}
