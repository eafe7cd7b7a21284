/*
 * Per-file patch contract: CreatePatch builds patch data from two file versions, and ApplyPatch
 * rebuilds the v2 file from v1 and the patch folder.
 */
namespace UiPath.Connected.Package.Api.Patching.Patchers;

public interface IFilePatcher
{
    string CreatePatch(
        string v1FilePath,
        string v1TempFolder,
        string v2FilePath,
        string v2TempFolder,
        string patchFolder);

    void ApplyPatch(string v1FilePath, string v1TempFolderPath, string patchFolder, string v2FilePath, string v2TempFolderPath);
}
