namespace UiPath.Connected.Package.Api.Patching.Patchers;

/// <summary>
/// Works on whole extracted package folders: creates the patch data from v1 and v2 folders, and
/// rebuilds v2 from v1 plus that data.
/// </summary>
public interface IFolderPatcher
{
    /// <summary>
    /// Apply a patch on the files directory using a directory patch (created by calling
    /// CreateDirectoryPatch on the files directory for previous version of package, after
    /// overwriting it with the contents of the directory from new version of the package).
    /// </summary>
    /// <param name="v1FilesDir">A temporary directory containing the extracted content of the v1 package.</param>
    /// <param name="v2FilesDir">A temporary directory containing the extracted content of the v2 package.</param>
    /// <param name="patchFilesDir">A temporary directory containing the data required to build v2 from v1 (normally, this folder is deleted after this method completes).</param>
    void ApplyDirectoryPatch(
        string v1FilesDir,
        string v2FilesDir,
        string patchFilesDir);

    /// <summary>
    /// Create patch files for the files directory based on the differences
    /// between the new content folder and given package.
    /// </summary>
    /// <param name="v1FilesDir">A temporary directory containing the extracted content of the v1 package.</param>
    /// <param name="v2FilesDir">A temporary directory containing the extracted content of the v2 package.</param>
    /// <param name="patchFilesDir">A temporary directory to which data required to build v2 from v1 is written (normally, this folder is deleted after this method completes).</param>
    /// <param name="excludeFileNames">An optional sequence of file paths pointing to files to be excluded from the patch.</param>
    void CreateDirectoryPatch(
        string v1FilesDir,
        string v2FilesDir,
        string patchFilesDir,
        IEnumerable<string>? excludeFileNames = null);
}
