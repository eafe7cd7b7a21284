namespace UiPath.Connected.Package.Api.Patching.Compression;

/// <summary>
/// Packs a payload folder into one archive file and unpacks it again. totalOutputSize feeds
/// progress only; with zero, extraction progress may jump straight to 100.
/// </summary>
public interface ICompressionService
{
    /// <summary>
    /// Compresses a package using a default internal strategy.
    /// </summary>
    /// <param name="directory">The directory to be zipped.</param>
    /// <param name="zipFilePath">The output zip file path.</param>
    /// <param name="compressionFormat">The desired compression format.</param>
    void CompressPackagePayload(
        string directory,
        string zipFilePath,
        CompressionFormat compressionFormat,
        IProgress<double>? progress = null);

    /// <summary>
    /// Uncompresses a zip file to a directory.
    /// </summary>
    void UncompressPackage(
        string zipFilePath,
        string directory,
        long totalOutputSize = 0,
        IProgress<double>? progress = null);
}
