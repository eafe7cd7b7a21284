using System.IO;

namespace UiPath.Connected.Updater.Api.FileSystem;

/// <summary>
/// Abstraction interface for file operations.
/// </summary>
public interface IFileOperations
{
    /// <summary>
    /// Deletes a file at the specified path.
    /// </summary>
    /// <param name="path">The path of the file to delete.</param>
    void Delete(string path);

    /// <summary>
    /// Opens a file for reading at the specified path.
    /// </summary>
    /// <param name="path">The path of the file to read.</param>
    /// <returns>A Stream for reading the file.</returns>
    Stream OpenRead(string path);

    /// <summary>
    /// Opens a file with specified access at the specified path.
    /// </summary>
    /// <param name="path">The path of the file to open.</param>
    /// <param name="mode">The file mode for accessing the file.</param>
    /// <returns>A Stream for accessing the file according to the specified mode.</returns>
    Stream Open(string path, FileMode mode);

    /// <summary>
    /// Determines whether the specified file exists.
    /// </summary>
    /// <param name="path">The path of the file to check.</param>
    /// <returns>True if the file exists; otherwise, false.</returns>
    bool Exists(string path);
}
