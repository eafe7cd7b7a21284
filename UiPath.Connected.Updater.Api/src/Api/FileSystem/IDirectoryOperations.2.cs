using System.Collections.Generic;

namespace UiPath.Connected.Updater.Api.FileSystem;

/// <summary>
/// Abstraction interface for directory operations.
/// </summary>
public interface IDirectoryOperations
{
    /// <summary>
    /// Creates a directory at the specified path.
    /// </summary>
    /// <param name="path">The path where the directory will be created.</param>
    void CreateDirectory(string path);

    /// <summary>
    /// Deletes an empty directory at the specified path.
    /// </summary>
    /// <param name="path">The path of the directory to delete.</param>
    void Delete(string path);

    /// <summary>
    /// Determines whether the specified directory exists.
    /// </summary>
    /// <param name="path">The path of the directory to check.</param>
    /// <returns>True if the directory exists; otherwise, false.</returns>
    bool Exists(string path);

    /// <summary>
    /// Enumerates the file system entries in a directory.
    /// </summary>
    /// <param name="path">The path of the directory to enumerate.</param>
    /// <returns>An enumerable collection of file system entries.</returns>
    IEnumerable<string> EnumerateFileSystemEntries(string path);
}
