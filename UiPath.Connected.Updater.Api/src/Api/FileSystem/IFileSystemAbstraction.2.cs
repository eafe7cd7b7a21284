namespace UiPath.Connected.Updater.Api.FileSystem;

/// <summary>
/// Provides abstraction over file system operations to enable testability and decoupling.
/// </summary>
public interface IFileSystemAbstraction
{
    /// <summary>
    /// Gets the file system abstraction instance.
    /// </summary>
    /// <value>The file operations interface for performing file system operations.</value>
    IFileOperations File { get; }

    /// <summary>
    /// Gets the directory system abstraction instance.
    /// </summary>
    /// <value>The directory operations interface for performing directory operations.</value>
    IDirectoryOperations Directory { get; }
}
