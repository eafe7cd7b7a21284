using UiPath.Connected.Package.Api.Patching.Compression;

namespace UiPath.Connected.Package.Api.Packaging;

/// <summary>
/// Interface for managing package patch creation and application.
/// </summary>
public interface IPatchBuilder
{
    /// <summary>
    /// Counterpart of CreatePackagePatch: applies zipPatchFile to the v1 package to produce
    /// v2FilePath. Both inputs and the patch use compressionFormat, and rootTempFolder holds the
    /// unpacked files.
    /// </summary>
    void ApplyPackagePatch(
        string v1FilePath,
        string v2FilePath,
        string zipPatchFile,
        string rootTempFolder,
        CompressionFormat compressionFormat);

    /// <summary>
    /// Generates a delta package between two package zip versions
    /// </summary>
    /// <param name="v1FilePath">The file path of the first package version</param>
    /// <param name="v2FilePath">The file path of the second package version</param>
    /// <param name="outputFolder">The file path to the output folder</param>
    /// <param name="rootTempFolder">The file path where the packages are unpacked for comparison</param>
    /// <param name="compressionFormat">The compression format of the input packages and generated patch</param>
    void CreatePackagePatch(
        string v1FilePath,
        string v2FilePath,
        string outputFolder,
        string rootTempFolder,
        CompressionFormat compressionFormat);
}
