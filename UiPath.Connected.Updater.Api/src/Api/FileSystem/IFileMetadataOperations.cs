namespace UiPath.Connected.Updater.Api.FileSystem;

/// <summary>
/// Creation time comes back nullable, so callers must handle the case where none could be obtained.
/// </summary>
internal interface IFileMetadataOperations
{
    DateTime? TryGetCreationTimeUtc(string path);

    /// <summary>
    /// Moves a regular file. When <paramref name="overwrite"/> is true and <paramref name="destinationPath"/>
    /// exists, the destination is replaced atomically (same volume required for atomicity).
    /// </summary>
    void MoveFile(string sourcePath, string destinationPath, bool overwrite);
}
