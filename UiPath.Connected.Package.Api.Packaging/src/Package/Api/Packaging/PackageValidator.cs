/*
 * Checks packages at two points: an unpacked package against its own contents.json manifest, and
 * an installation payload folder against the packages it should contain.
 * ValidateUncompressedPackage compares file sets and then hashes from IFileHash, and reports every
 * failure, cancellation included, as a logged false. ValidateInstallationPackagePayload logs
 * folder mismatches and leaves the required-file checks to ThrowHelper, so its failures reach the
 * caller as exceptions.
 */
using System.Diagnostics;
using System.IO.Abstractions;
using UiPath.Connected.Package.Api.Packaging.Conventions;
using UiPath.Connected.Package.Api.Packaging.Helpers;
using UiPath.Connected.Package.Api.Packaging.Manifest;

namespace UiPath.Connected.Package.Api.Packaging;

public class PackageValidator : IPackageValidator
{
    private readonly IFileSystem _fileSystem;
    private readonly IFileHash _fileHash;

    public PackageValidator(IFileSystem fileSystem, IFileHash fileHash)
    {
        _fileSystem = fileSystem;
        _fileHash = fileHash;
    }

    public bool ValidateUncompressedPackage(string unzipDir, CancellationToken cancellationToken = default)
    {
        // Checked outside the try block, so a blank argument reaches the caller instead of
        // becoming a false result.
        ThrowHelper.ThrowIfNullOrWhiteSpace(unzipDir);

        try
        {
            // Cancellation is thrown inside the try, so the catch below turns it into a logged
            // false rather than letting OperationCanceledException escape.
            if (cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(cancellationToken);
            }

            Trace.TraceInformation("Starting validation of uncompressed package...");
            unzipDir = Path.GetFullPath(unzipDir);
            var contentsFile = Path.Combine(unzipDir, "contents.json");

            // Expects contents.json at the root and every payload file under Files, as
            // PackageBuilder writes them. contents.json lies outside Files, so it is never counted
            // as a payload file.
            var contentsDirName = "Files";
            var contentDir = Path.Combine(unzipDir, contentsDirName);
            if (!_fileSystem.Directory.Exists(contentDir))
            {
                Trace.TraceInformation($"The directory \"{contentDir}\" does not exist.");
                return false;
            }

            var serializer = new ManifestSerializer(_fileSystem);
            var manifest = serializer.FromFile<Manifest.Data.PackageManifest>(contentsFile);

            // Check package manifest vs. contents to see if there's any deviation
            var manifestFiles = new HashSet<string>(manifest.Files.Select(f => Path.GetFullPath(Path.Combine(contentDir, f.RelativePath))), StringComparer.OrdinalIgnoreCase);
            // Both sets hold full paths compared case-insensitively, so a manifest entry a/B.dll
            // matches an actual file A/b.DLL. A file in one set but not the other fails
            // validation.
            var actualFiles = new HashSet<string>(_fileSystem.Directory.EnumerateFiles(contentDir, "*", SearchOption.AllDirectories).Select(Path.GetFullPath), StringComparer.OrdinalIgnoreCase);
            var missingInDir = manifestFiles.Except(actualFiles);
            var missingInManifest = actualFiles.Except(manifestFiles);
            if (missingInDir.Any())
            {
                throw new ApplicationException("The following files are missing from the uncompressed package: " + string.Join(", ", missingInDir));
            }
            if (missingInManifest.Any())
            {
                throw new ApplicationException("The following files are present in the package directory but not part of the package manifest: " + string.Join(", ", missingInManifest));
            }

            // Check file hashes
            foreach (var file in manifest.Files)
            {
                // Hashes are compared with plain string inequality, so a hash differing only in
                // letter case fails here.
                var fullPath = Path.GetFullPath(Path.Combine(contentDir, file.RelativePath));
                if (_fileHash.GetFileHash(fullPath) != file.Hash)
                {
                    throw new ApplicationException($"The hash of the file \"{fullPath}\" does not match the hash in the manifest.");
                }
                // Checked after each file, so a cancel takes effect at the next file rather than
                // in the middle of hashing one.
                if (cancellationToken.IsCancellationRequested)
                {
                    throw new OperationCanceledException(cancellationToken);
                }
            }

            Trace.TraceInformation("Validation complete!");
        }
        catch (Exception ex)
        {
            Trace.TraceError("Error validating a package {0}", ex);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Compares the names of payloadDir's direct subfolders with supportedPackages by exact,
    /// case-sensitive match, and only logs folders that are missing or extra. Then, for each
    /// supported package, the UI and actions assembly paths from InstallationPackageContents are
    /// checked with ThrowHelper.ThrowIfFileNotExists.
    /// </summary>
    public void ValidateInstallationPackagePayload(string payloadDir, ICollection<string> supportedPackages)
    {
        var actualPayloadDirs = _fileSystem.Directory.EnumerateDirectories(payloadDir).Select(d=>_fileSystem.DirectoryInfo.New(d).Name).ToList();
        var missingProductDirs = supportedPackages.Except(actualPayloadDirs);
        var extraProductDirs = actualPayloadDirs.Except(supportedPackages);
        if (missingProductDirs.Any())
        {
            Trace.TraceError("The following supported packages are missing from the payload directory: " + string.Join(", ", missingProductDirs));
        }
        if (extraProductDirs.Any())
        {
            Trace.TraceError("The following directories are present in the payload directory but are not supported packages: " + string.Join(", ", extraProductDirs));
        }

        foreach (var moduleName in supportedPackages)
        {
            var uiAssemblyRelativePath = Path.Combine(payloadDir, InstallationPackageContents.GetPayloadUiAssemblyRelPath(moduleName));
            ThrowHelper.ThrowIfFileNotExists(_fileSystem, uiAssemblyRelativePath);

            var actionsAssemblyRelativePath = Path.Combine(payloadDir, InstallationPackageContents.GetPayloadActionsAssemblyRelativePath(moduleName));
            ThrowHelper.ThrowIfFileNotExists(_fileSystem, actionsAssemblyRelativePath);
        }
    }
}
