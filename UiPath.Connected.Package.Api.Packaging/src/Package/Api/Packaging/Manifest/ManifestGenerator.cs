/*
 * Builds the data that describes a package: a manifest that lists every payload file with its
 * hash, and metadata records for a finished archive, a single file or a patch. All file access
 * goes through IFileSystem and all hashing through IFileHash, both given at construction. Every
 * metadata method starts from ForFile, which reads the output file for name, hash and compressed
 * size, then adds its own fields. The uncompressed size is either the single file's own length or
 * the summed size of the source folder.
 */
using System.IO.Abstractions;
using UiPath.Connected.Package.Api.Packaging.Manifest.Data;
using UiPath.Connected.Package.Api.Patching.Compression;

namespace UiPath.Connected.Package.Api.Packaging.Manifest;

/// <summary>
/// Makes the manifest of a payload folder and the metadata of a finished package, file or patch.
/// </summary>
public class ManifestGenerator
{
    private readonly IFileSystem _fileSystem;
    private readonly IFileHash _fileHash;

    public ManifestGenerator(IFileSystem fileSystem, IFileHash fileHash)
    {
        _fileSystem = fileSystem;
        _fileHash = fileHash;
    }

    public PackageManifest GetPackageManifest(string name, string version, string filesFolder)
    {
        // Paths are made relative to filesFolder and use '/', so the manifest reads the same on
        // every platform; for example, C:\pkg\lib\a.dll under C:\pkg becomes lib/a.dll. Ordinal
        // sorting gives a stable order that depends on neither enumeration order nor culture. An
        // empty folder gives an empty list.
        var files = _fileSystem.Directory.EnumerateFiles(filesFolder, "*", SearchOption.AllDirectories)
            .Select(f => new PackageFile(_fileSystem.Path.GetRelativePath(filesFolder, f).Replace('\\', '/'), _fileHash.GetFileHash(f)))
            .OrderBy(f => f.RelativePath, StringComparer.Ordinal)
            .ToList();
        return new PackageManifest { Name = name, Version = version, Files = files };
    }

    public PackageMetadata GetSingleFileMetadata(string name, string version, string filePath, CompressionFormat compressionFormat, string? fileExtension = null)
    {
        // The file's own length is passed as the uncompressed size, so for a single file the
        // compressed and uncompressed sizes are always equal.
        var metadata = ForFile(name, version, filePath, compressionFormat, _fileSystem.FileInfo.New(filePath).Length);
        // Without an explicit extension, it is taken from the path with the dot removed:
        // report.pdf gives "pdf", and a name with no extension gives an empty string.
        metadata.FileExtension = fileExtension ?? _fileSystem.Path.GetExtension(filePath).TrimStart('.');
        return metadata;
    }

    public PackageMetadata GetPackageMetadata(string name, string version, string payloadDir, string archiveFile, CompressionFormat compressionFormat, Dictionary<string, string> customProperties)
    {
        // The uncompressed size is summed over the payload folder, while the compressed size comes
        // from the archive file.
        var metadata = ForFile(name, version, archiveFile, compressionFormat, FolderSize(payloadDir));
        metadata.CustomProperties = customProperties;
        return metadata;
    }

    public PackageMetadata GetInstallationPackageMetadata(string name, string version, string payloadDir, string archiveFile, CompressionFormat compressionFormat, ICollection<string> supportedPackages, Dictionary<string, string> customProperties)
    {
        // Builds on GetPackageMetadata, so it inherits that method's sizes and custom properties.
        var metadata = GetPackageMetadata(name, version, payloadDir, archiveFile, compressionFormat, customProperties);
        // Copied into a new list, so later changes to the caller's collection do not reach the
        // metadata.
        metadata.SupportedPackages = supportedPackages.ToList();
        return metadata;
    }

    public PackageMetadata GetPatchMetadata(string name, string version, string baseVersion, string patchFolder, string patchFile, CompressionFormat compressionFormat)
    {
        var metadata = ForFile(name, version, patchFile, compressionFormat, FolderSize(patchFolder));
        metadata.BaseVersion = baseVersion;
        return metadata;
    }

    /// <summary>
    /// The file must exist: it is read once for its hash and opened again for its length.
    /// </summary>
    private PackageMetadata ForFile(string name, string version, string filePath, CompressionFormat compressionFormat, long uncompressedSize) => new()
    {
        Name = name,
        Version = version,
        FileName = _fileSystem.Path.GetFileName(filePath),
        Hash = _fileHash.GetFileHash(filePath),
        CompressionFormat = compressionFormat.ToString(),
        UncompressedSize = uncompressedSize,
        CompressedSize = _fileSystem.FileInfo.New(filePath).Length,
    };

    /// <summary>
    /// Sums the lengths of all files in all subfolders; an empty folder gives 0.
    /// </summary>
    private long FolderSize(string folder) =>
        _fileSystem.Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Sum(f => _fileSystem.FileInfo.New(f).Length);
}
