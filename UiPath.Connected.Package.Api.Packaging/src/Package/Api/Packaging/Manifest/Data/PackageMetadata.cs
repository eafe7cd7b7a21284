namespace UiPath.Connected.Package.Api.Packaging.Manifest.Data;

/// <summary>
/// What a feed publishes beside a package, an installation package, a single file or a patch.
/// </summary>
public class PackageMetadata : BaseManifest
{
    public string FileName { get; set; } = string.Empty;
    public string? FileExtension { get; set; }
    public string Hash { get; set; } = string.Empty;
    public string CompressionFormat { get; set; } = string.Empty;
    public long UncompressedSize { get; set; }
    public long CompressedSize { get; set; }
    public string? BaseVersion { get; set; }
    public List<string>? SupportedPackages { get; set; }
    public Dictionary<string, string>? CustomProperties { get; set; }
}
