/*
 * Builds package archives and their metadata files from a payload folder, or writes metadata alone
 * for a single file. The two archive builders share one path: resolve full paths, create parent
 * folders, stage the payload under a temporary Files folder next to a contents.json manifest,
 * compress that staging folder, then have ManifestGenerator describe the result and
 * IManifestSerializer write it. All three build methods catch every exception, log it through
 * Trace and return false instead of throwing. CreateMultipleInstallModulesPayloadFolder works the
 * other way, unpacking install-module archives and gathering their product folders under one
 * payload folder.
 */
using System.Diagnostics;
using System.IO.Abstractions;
using UiPath.Connected.Package.Api.Packaging.Conventions;
using UiPath.Connected.Package.Api.Packaging.Helpers;
using UiPath.Connected.Package.Api.Packaging.Manifest;
using UiPath.Connected.Package.Api.Packaging.Manifest.Data;
using UiPath.Connected.Package.Api.Patching.Compression;

namespace UiPath.Connected.Package.Api.Packaging;

public class PackageBuilder
{
    private readonly IFileSystem _fileSystem;
    private readonly ManifestGenerator _generator;
    private readonly IManifestSerializer _serializer;
    private readonly IPackageValidator _validator;
    private readonly ICompressionService _compressionService;

    public PackageBuilder(
        IFileSystem fileSystem,
        ManifestGenerator generator,
        IManifestSerializer serializer,
        IPackageValidator validator,
        ICompressionService compressionService)
    {
        _fileSystem = fileSystem;
        _generator = generator;
        _serializer = serializer;
        _validator = validator;
        _compressionService = compressionService;
    }

    /// <summary>
    /// No archive is created here. The paths are passed on as given, without being resolved to full
    /// paths or having their folders created.
    /// </summary>
    public bool BuildSingleFilePackage(
        string name,
        string version,
        string filePath,
        CompressionFormat compressionFormat,
        string metadataFile,
        string? fileExtension = null)
    {
        try
        {
            var packageMetadata = _generator.GetSingleFileMetadata(name, version, filePath, compressionFormat, fileExtension);
            _serializer.ToFile(packageMetadata, metadataFile);
            LogPackageCreationResult(metadataFile, packageMetadata);

            return true;
        }
        catch (Exception ex)
        {
            Trace.TraceError("Single file package build error: {0}", ex);
            return false;
        }
    }

    public bool BuildPackage(
        string name,
        string version,
        string payloadDir,
        IDirectoryInfo outputDirectoryInfo,
        string metadataFile,
        Dictionary<string, string> customProperties,
        CompressionFormat compressionFormat,
        string optionalManifestFile = "")
    {
        try
        {
            // Resolved to a full path so a relative argument is fixed against the current
            // directory before the payload is copied.
            payloadDir = Path.GetFullPath(payloadDir);
            var zipFile = Path.Combine(outputDirectoryInfo.FullName, PackageNaming.GetDefaultPackageFileName(name, version, compressionFormat));
            metadataFile = Path.GetFullPath(metadataFile);
            // Creates the parent folders of both the archive and the metadata file before either
            // is written.
            EnsureOutputDirOfFiles(zipFile, metadataFile);

            // The archive is written first because GetPackageMetadata receives zipFile, and the
            // metadata it returns carries the CompressedSize that is logged afterwards.
            CreateCompressedPackage(name, version, payloadDir, zipFile, optionalManifestFile, compressionFormat);
            var packageMetadata = _generator.GetPackageMetadata(name, version, payloadDir, zipFile, compressionFormat, customProperties);
            _serializer.ToFile(packageMetadata, metadataFile);
            LogPackageCreationResult(metadataFile, packageMetadata);

            return true;
        }
        catch (Exception ex)
        {
            Trace.TraceError("Package build error: {0}", ex);

            return false;
        }
    }

    public bool BuildInstallationPackage(
        string name,
        string version,
        string payloadDir,
        IDirectoryInfo outputDirectoryInfo,
        string metadataFile,
        ICollection<string> supportedPackages,
        Dictionary<string, string> customProperties,
        CompressionFormat compressionFormat,
        string optionalManifestFile = "")
    {
        try
        {
            payloadDir = Path.GetFullPath(payloadDir);
            var zipFile = Path.Combine(outputDirectoryInfo.FullName, PackageNaming.GetDefaultInstallPackageFileName(name, version, compressionFormat));
            metadataFile = Path.GetFullPath(metadataFile);
            EnsureOutputDirOfFiles(zipFile, metadataFile);

            CreateCompressedPackage(name, version, payloadDir, zipFile, optionalManifestFile, compressionFormat);
            // Validation runs after the archive is written. If a module's UI or actions assembly
            // is missing, this method returns false with the archive already on disk. Folder
            // mismatches against supportedPackages are only logged.
            _validator.ValidateInstallationPackagePayload(payloadDir, supportedPackages);
            var packageMetadata = _generator.GetInstallationPackageMetadata(name, version, payloadDir, zipFile, compressionFormat, supportedPackages, customProperties);
            _serializer.ToFile(packageMetadata, metadataFile);
            LogPackageCreationResult(metadataFile, packageMetadata);

            return true;
        }
        catch (Exception ex)
        {
            Trace.TraceError("Package build error: {0}", ex);

            return false;
        }
    }

    /// <summary>
    /// Returns false without touching the file system if any listed archive is missing. Otherwise
    /// each archive is unpacked into a Temp folder inside payloadOutputPath, and the first folder
    /// under its Files folder is moved up. For example, an archive holding Files/ProductA/... ends
    /// up as payloadOutputPath/ProductA. Exceptions from unpacking or moving are not caught here.
    /// </summary>
    public bool CreateMultipleInstallModulesPayloadFolder(ICollection<string> installModulesZipFiles, string payloadOutputPath)
    {
        if (!ZipFilesExist(installModulesZipFiles))
        {
            return false;
        }

        _fileSystem.Directory.CreateDirectory(payloadOutputPath);
        // A Temp folder left from an earlier run is removed, so the first unpack starts empty.
        var tempFolder = EnsureUnzipTempFolderDoesNotExist(payloadOutputPath);

        foreach (var installModulesZipFile in installModulesZipFiles)
        {
            _compressionService.UncompressPackage(installModulesZipFile, tempFolder);
            GetProductPathAndNameFromFolder(tempFolder, out var productPath, out var productName);

            var destPath = Path.Combine(payloadOutputPath, productName);

            _fileSystem.Directory.Move(productPath, destPath);
            // Deleting Temp after every archive keeps each unpack apart from the previous one. Any
            // other folders under Files are discarded along with it.
            _fileSystem.Directory.Delete(tempFolder, recursive: true);
        }
        return true;
    }

    private void LogPackageCreationResult(string? metadataFile, PackageMetadata packageMetadata)
    {
        Trace.TraceInformation("Package metadata file exported to \"" + metadataFile + "\"");
        Trace.TraceInformation($"Package created. Uncompressed size: {packageMetadata.UncompressedSize} Compressed size: {packageMetadata.CompressedSize}");
    }

    /// <summary>
    /// Stops at the first missing file, so only that one is logged.
    /// </summary>
    private bool ZipFilesExist(ICollection<string> installModulesZipFiles)
    {
        foreach (var zipFile in installModulesZipFiles)
        {
            if (!_fileSystem.File.Exists(zipFile))
            {
                Trace.TraceError("Install module file \"" + zipFile + "\" not found.");
                return false;
            }
        }
        return true;
    }

    private string EnsureUnzipTempFolderDoesNotExist(string payloadOutputPath)
    {
        var tempFolder = Path.Combine(payloadOutputPath, "Temp");

        if (_fileSystem.Directory.Exists(tempFolder))
        {
            _fileSystem.Directory.Delete(tempFolder, recursive: true);
        }

        return tempFolder;
    }

    /// <summary>
    /// Takes the first subfolder of Files that GetDirectories returns. If Files has none,
    /// FirstOrDefault yields null and Path.GetFullPath throws ArgumentNullException.
    /// </summary>
    private void GetProductPathAndNameFromFolder(string tempDirectory, out string productPath, out string productName)
    {
        var filesFolder = Path.Combine(tempDirectory, "Files");
        productPath = Path.GetFullPath(_fileSystem.Directory.GetDirectories(filesFolder).FirstOrDefault());
        productName = Path.GetFileName(productPath);
    }

    /// <summary>
    /// Stages the package in a temporary folder laid out as Files/ (a copy of payloadDir) plus
    /// contents.json at the root, then compresses the whole folder so the archive root holds both.
    /// PackageValidator.ValidateUncompressedPackage and PatchBuilder read exactly this layout after
    /// unpacking.
    /// </summary>
    private void CreateCompressedPackage(string name, string version, string payloadDir, string zipFile, string optionalManifestFile, CompressionFormat compressionFormat)
    {
        var tempFolder = _fileSystem.GetTemporaryDirectory();
        try
        {
            Trace.TraceInformation($"Building package \"{name}\" v{version} using payload directory \"{payloadDir}\"");

            var filesFolder = Path.Combine(tempFolder, "Files");
            _fileSystem.CopyDirectory(payloadDir, filesFolder, true);

            // The manifest is generated from the copied Files folder, not from payloadDir, so it
            // describes exactly what goes into the archive.
            var manifest = _generator.GetPackageManifest(name, version, filesFolder);
            Trace.TraceInformation($"Detected {manifest.Files.Count} file(s)");
            var contentsFile = Path.Combine(tempFolder, "contents.json");
            _serializer.ToFile(manifest, contentsFile);
            Trace.TraceInformation("Package manifest file created at \"" + contentsFile + "\"");

            Trace.TraceInformation("Exporting compressed package to \"" + zipFile + "\" ...");
            _compressionService.CompressPackagePayload(tempFolder, zipFile, compressionFormat);
            // The optional copy reuses the same manifest object, so it matches the contents.json
            // inside the archive. A blank path skips it.
            if (!string.IsNullOrWhiteSpace(optionalManifestFile))
            {
                optionalManifestFile = Path.GetFullPath(optionalManifestFile);
                EnsureOutputDirOfFiles(optionalManifestFile);
                _serializer.ToFile(manifest, optionalManifestFile);
                Trace.TraceInformation("Package manifest file exported to \"" + optionalManifestFile + "\"");
            }
            Trace.TraceInformation("Export done.");
        }
        finally
        {
            // Runs on success and on failure, so the staging copy does not outlive the call. An
            // exception thrown here would replace any exception from the try block.
            _fileSystem.Directory.Delete(tempFolder, recursive: true);
        }
    }

    /// <summary>
    /// Creates only the parent folder of each path, and skips null or whitespace entries so callers
    /// can pass optional paths directly.
    /// </summary>
    private void EnsureOutputDirOfFiles(params string?[] outputFiles)
    {
        foreach (var outputFile in outputFiles)
        {
            if (!string.IsNullOrWhiteSpace(outputFile))
            {
                var dirName = Path.GetDirectoryName(outputFile)!;
                _fileSystem.Directory.CreateDirectory(dirName);
            }
        }
    }
}
