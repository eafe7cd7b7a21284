/*
 * Production file system backed by System.IO. Plain file and directory calls go through two
 * shared, stateless wrappers. Creation time and rename are exposed only through the explicitly
 * implemented metadata interface, which callers reach by casting.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace UiPath.Connected.Updater.Api.FileSystem;

public class FileSystemAbstraction : IFileSystemAbstraction, IFileMetadataOperations
{
    /// <summary>
    /// Static because the wrappers hold no state, so every instance shares the same pair.
    /// </summary>
    private static readonly IFileOperations _file = new FileOperations();
    private static readonly IDirectoryOperations _directory = new DirectoryOperations();

    public IFileOperations File => _file;
    public IDirectoryOperations Directory => _directory;

    DateTime? IFileMetadataOperations.TryGetCreationTimeUtc(string path)
    {
        try
        {
            // Returns null for a missing file, instead of the placeholder time that
            // GetCreationTimeUtc reports for a nonexistent path.
            return System.IO.File.Exists(path) ? System.IO.File.GetCreationTimeUtc(path) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    void IFileMetadataOperations.MoveFile(string sourcePath, string destinationPath, bool overwrite)
    {
        // With overwrite false, the move throws IOException if the destination already exists.
        System.IO.File.Move(sourcePath, destinationPath, overwrite);
    }

    private class FileOperations : IFileOperations
    {
        public void Delete(string path) => System.IO.File.Delete(path);
        public Stream OpenRead(string path) => System.IO.File.OpenRead(path);
        public Stream Open(string path, FileMode mode) => System.IO.File.Open(path, mode);
        public bool Exists(string path) => System.IO.File.Exists(path);
    }

    private class DirectoryOperations : IDirectoryOperations
    {
        public void CreateDirectory(string path) => System.IO.Directory.CreateDirectory(path);
        public void Delete(string path) => System.IO.Directory.Delete(path);
        public bool Exists(string path) => System.IO.Directory.Exists(path);
        public IEnumerable<string> EnumerateFileSystemEntries(string path) => System.IO.Directory.EnumerateFileSystemEntries(path);
    }
}
