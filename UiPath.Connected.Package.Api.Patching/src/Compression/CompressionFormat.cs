namespace UiPath.Connected.Package.Api.Patching.Compression;

/// <summary>
/// Archive formats a package payload can be written in.
/// </summary>
public enum CompressionFormat
{
    /// <summary>
    ///     Zip archive (Deflate compression).
    /// </summary>
    Zip,

    /// <summary>
    ///     Tar archive, compressed with LZip (LZMA) as a single stream.
    /// </summary>
    TarLZip
}
