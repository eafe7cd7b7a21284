/*
 * Production file system that forwards every operation directly to System.IO. File and directory
 * operations come from shared stateless instances. Creation-time lookup and moves are implemented
 * explicitly, so callers reach them only by casting to IFileMetadataOperations, as
 * InstallationIdFile does before choosing between a temp-file move and a direct write.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace UiPath.Connected.Updater.Api.FileSystem
{
    public class FileSystemAbstraction : IFileSystemAbstraction, IFileMetadataOperations
    {
        private static readonly IFileOperations _file = new FileOperations();
        private static readonly IDirectoryOperations _directory = new DirectoryOperations();

        public IFileOperations File => _file;
        public IDirectoryOperations Directory => _directory;

        /// <summary>
        /// Returns null instead of throwing when the file is missing or access fails; the macOS
        /// store sorts such candidates last.
        /// </summary>
        DateTime? IFileMetadataOperations.TryGetCreationTimeUtc(string path)
        {
            try
            {
                return System.IO.File.Exists(path) ? System.IO.File.GetCreationTimeUtc(path) : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }

        void IFileMetadataOperations.MoveFile(string sourcePath, string destinationPath, bool overwrite)
        {
            // With overwrite false, an existing destination makes the move throw IOException,
            // which CreateOrAdopt relies on.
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
}
