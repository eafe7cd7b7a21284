using System;

namespace UiPath.Connected.Updater.Api.FileSystem;

/// <summary>
/// Narrow POSIX/NTFS metadata capability that <see cref="IFileSystemAbstraction"/> does not expose:
/// the installation id store reads the creation time of each legacy installation id file to pick a
/// deterministic pool order, and <c>Save</c> publishes a freshly written file with an atomic
/// rename. It is reached from <see cref="IFileSystemAbstraction"/>
/// only through a (non-strict) downcast, so test fakes that do not implement it keep working.
/// </summary>
internal interface IFileMetadataOperations
{
    /// <summary>
    /// The creation time (UTC) of the file at <paramref name="path"/> as the filesystem reports it
    /// (birth time on NTFS; inode change time, which never goes backwards, on the .NET 10 POSIX
    /// surface), or <c>null</c> when the file does not exist or the query fails.
    /// </summary>
    DateTime? TryGetCreationTimeUtc(string path);

    /// <summary>
    /// Moves <paramref name="sourcePath"/> to <paramref name="destinationPath"/> as a single
    /// rename(2)/MoveFileEx call (atomic within one filesystem; the temp file sits next to its
    /// target so that holds), throwing the usual IO exceptions on failure.
    /// </summary>
    void MoveFile(string sourcePath, string destinationPath, bool overwrite);
}
