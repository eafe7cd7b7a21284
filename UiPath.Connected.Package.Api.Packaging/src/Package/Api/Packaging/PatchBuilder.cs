/*
 * Creates and applies patches between two versions of a package archive. CreatePackagePatch
 * unpacks both versions into the PackagePatchFsItems layout, has IFolderPatcher write the
 * differences into Patch/Content, and records the v2 file timestamps in Patch/metadata.json. It
 * then compresses the Patch folder and writes separate patch metadata beside the archive.
 * ApplyPackagePatch reverses this: it unpacks the patch and v1, rebuilds the v2 files, restores
 * the recorded timestamps and compresses the result as the v2 package. Both methods use the same
 * temp layout, so a patch archive unpacks to the paths it was built from.
 */
using System.IO.Abstractions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UiPath.Connected.Package.Api.Packaging.Conventions;
using UiPath.Connected.Package.Api.Packaging.Helpers;
using UiPath.Connected.Package.Api.Packaging.Manifest;
using UiPath.Connected.Package.Api.Patching;
using UiPath.Connected.Package.Api.Patching.Compression;
using UiPath.Connected.Package.Api.Patching.Extensions;
using UiPath.Connected.Package.Api.Patching.Metadata;
using UiPath.Connected.Package.Api.Patching.Patchers;
using UiPath.Connected.Package.Api.Patching.Utils;

namespace UiPath.Connected.Package.Api.Packaging;

public class PatchBuilder : IPatchBuilder
{
    private readonly ICompressionService _packageCompresison;
    private readonly IFileSystem _fileSystem;
    private readonly IFolderPatcher _folderPatcher;
    private readonly IManifestSerializer _serializer;
    private readonly ManifestGenerator _manifestGenerator;
    private readonly ParallelOptions _parallelOptions;

    public PatchBuilder(
        ICompressionService packageCompresison,
        IFileSystem fileSystem,
        IFolderPatcher folderPatcher,
        IManifestSerializer manifestSerializer,
        ManifestGenerator manifestGenerator,
        PatchingOptions patchingOptions)
    {
        _packageCompresison = packageCompresison;
        _fileSystem = fileSystem;
        _folderPatcher = folderPatcher;
        _serializer = manifestSerializer;
        _manifestGenerator = manifestGenerator;

        // Read once from PatchingOptions. ParallelOptions throws ArgumentOutOfRangeException for 0
        // or any value below -1, and -1 means no limit.
        _parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = patchingOptions.MaxDegreeOfParallelism };
    }

    /// <summary>
    /// v2FilePath is the output here, so only the v1 archive and the patch archive must already
    /// exist.
    /// </summary>
    public void ApplyPackagePatch(string v1FilePath, string v2FilePath, string zipPatchFile, string rootTempFolder, CompressionFormat compressionFormat)
    {
        ThrowHelper.ThrowIfFileNotExists(_fileSystem, v1FilePath);
        ThrowHelper.ThrowIfFileNotExists(_fileSystem, zipPatchFile);

        var patchFsItems = new PackagePatchFsItems(_fileSystem, rootTempFolder, v1FilePath, v2FilePath);

        _fileSystem.Directory.CreateDirectory(rootTempFolder);
        // Unzip patch into patch folder
        Operation.Time("Expand patch zip", () => _packageCompresison.UncompressPackage(zipPatchFile, patchFsItems.PatchFolder), 4);

        // Unzip V1 file to temp folder
        Operation.Time("Expand V1 zip", () => _packageCompresison.UncompressPackage(v1FilePath, patchFsItems.V1FilesFolder), 4);

        // DIR patch into folder
        Operation.Time("Patch payload files", () => _folderPatcher.ApplyDirectoryPatch(patchFsItems.V1FilesFolder, patchFsItems.V2FilesFolder, patchFsItems.FilesPatchFolder), 4);

        // Read patch Metadata
        var patchMetadataText = _fileSystem.File.ReadAllText(patchFsItems.MetadataFilePath);
        // DateParseHandling.None stops the JSON reader from turning date-looking strings into
        // DateTime tokens before they reach PatchMetadata.
        var settings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };
        var patchMetadata = JsonConvert.DeserializeObject<PatchMetadata>(patchMetadataText, settings);

        // Timestamps are set after the v2 files have been produced by the patch step and before
        // compression. A failure on any file surfaces as an AggregateException.
        Parallel.ForEach(patchMetadata.Files, _parallelOptions, file =>
        {
            var fileFullPath = _fileSystem.Path.Combine(patchFsItems.V2FilesFolder, file.Path);
            _fileSystem.File.SetLastWriteTimeUtc(fileFullPath, file.LastWriteTimeUTC);
        });

        // Compress new package
        Operation.Time("Compress new V2 package", () => _packageCompresison.CompressPackagePayload(patchFsItems.V2FilesFolder, v2FilePath, compressionFormat), 4);

    }

    /// <summary>
    /// Expects both archives to have contents.json at their root, as PackageBuilder produces. The
    /// names and versions used for the patch and its metadata file are read from those manifests.
    /// </summary>
    public void CreatePackagePatch(string v1FilePath, string v2FilePath, string outputFolder, string rootTempFolder, CompressionFormat compressionFormat)
    {
        ThrowHelper.ThrowIfFileNotExists(_fileSystem, v1FilePath);
        ThrowHelper.ThrowIfFileNotExists(_fileSystem, v2FilePath);

        _fileSystem.Directory.CreateDirectory(rootTempFolder);

        _fileSystem.FileInfo.New(v1FilePath);
        _fileSystem.FileInfo.New(v2FilePath);

        var patchFsItems = new PackagePatchFsItems(_fileSystem, rootTempFolder, v1FilePath, v2FilePath);

        // Unzip V1 file to temp folder
        _packageCompresison.UncompressPackage(v1FilePath, patchFsItems.V1FilesFolder);

        // Unzip V2 file to temp folder
        _packageCompresison.UncompressPackage(v2FilePath, patchFsItems.V2FilesFolder);

        // Writes under Patch/Content the differences that turn v1/Content into v2/Content.
        _folderPatcher.CreateDirectoryPatch(patchFsItems.V1FilesFolder, patchFsItems.V2FilesFolder, patchFsItems.FilesPatchFolder);

        // Timestamps are taken from the unpacked v2 files, so ApplyPackagePatch can restore them
        // on the files it rebuilds.
        CreateMetadataFile(patchFsItems);

        var v1Manifest = LoadPackageManifest(patchFsItems.V1FilesFolder);
        var v2Manifest = LoadPackageManifest(patchFsItems.V2FilesFolder);

        // Name patch
        var patchFileName = PackageNaming.GetDefaultPatchFileName(v1Manifest.Name, v2Manifest.Version.ToString(), v1Manifest.Version.ToString(), compressionFormat);

        if (!_fileSystem.Directory.Exists(outputFolder))
        {
            _fileSystem.Directory.CreateDirectory(outputFolder);
        }

        var outputPatchFullPath = _fileSystem.Path.Combine(outputFolder, patchFileName);

        _packageCompresison.CompressPackagePayload(patchFsItems.PatchFolder, outputPatchFullPath, compressionFormat);

        // Generated only after the archive is written, because it is given outputPatchFullPath
        // along with the Patch folder.
        var patchMetadataObj = _manifestGenerator.GetPatchMetadata(
            v1Manifest.Name,
            v2Manifest.Version.ToString(),
            v1Manifest.Version.ToString(),
            patchFsItems.PatchFolder,
            outputPatchFullPath,
            compressionFormat);

        // The patch file name uses v1's package name, while this name uses v2's. Both put the v2
        // version before the v1 version.
        var patchMetadataFileName = PackageNaming.GetDefaultPatchMetadataFileName(v2Manifest.Name, v2Manifest.Version.ToString(), v1Manifest.Version.ToString());

        var outputPatchMetadataFullPath = _fileSystem.Path.Combine(outputFolder, patchMetadataFileName);

        _serializer.ToFile(patchMetadataObj, outputPatchMetadataFullPath);
    }

    /// <summary>
    /// Written into the Patch folder, so the whole-folder compression packs it together with
    /// Patch/Content.
    /// </summary>
    void CreateMetadataFile(PackagePatchFsItems patchFsItems)
    {
        var patchMetadataObj = PatchMetadataBuilder.Build(_fileSystem, patchFsItems.V2FilesFolder);
        var settings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };
        var patchMetadata = JsonConvert.SerializeObject(patchMetadataObj, settings);
        _fileSystem.File.WriteAllText(patchFsItems.MetadataFilePath, patchMetadata);
    }

    /// <summary>
    /// Reads contents.json from the root of an unpacked package, one level above its Files folder.
    /// </summary>
    Manifest.Data.PackageManifest LoadPackageManifest(string unzipDir)
    {
        var contentsFile = Path.Combine(unzipDir, "contents.json");
        var manifest = _serializer.FromFile<Manifest.Data.PackageManifest>(contentsFile);
        return manifest;
    }
}
