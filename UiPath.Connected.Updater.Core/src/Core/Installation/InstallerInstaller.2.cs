using System.IO.Abstractions;
using System.IO.Compression;
using System.Runtime.InteropServices;

using Microsoft.Extensions.Logging;

using UiPath.Connected.Updater.Core.ApplicationConstants;

namespace UiPath.Connected.Updater.Core.Installation;

internal class InstallerInstaller : IInstallerInstaller
{
    private readonly IApplicationConstants _applicationConstants;
    private readonly IFileSystem _fileSystem;
    private readonly ILogger<InstallerInstaller> _logger;

    // The installer archive may wrap its files in a Files/ folder. When it does, entries under Files/
    // have that prefix stripped and everything else is ignored. When none appears at all, the entries
    // are staged verbatim.
    private const string FilesRootFolderName = "Files";
    private const string FilesRootEntryPrefix = FilesRootFolderName + "/";

    public InstallerInstaller(
        IApplicationConstants applicationConstants,
        IFileSystem fileSystem,
        ILogger<InstallerInstaller> logger)
    {
        _applicationConstants = applicationConstants;
        _fileSystem = fileSystem;
        _logger = logger;
    }

    public string GetInstallerPathForVersion(string installerVersion)
    {
        var path = _applicationConstants.ProductRoot;
        var installerParentPath = _fileSystem.Path.Combine(path, _applicationConstants.InstallerFolderName);
        installerParentPath = _fileSystem.Path.Combine(installerParentPath, installerVersion);
        return installerParentPath;
    }

    // Mac: check the .app bundle's own binary first; the loose file, if present, is the
    // older zip layout and still resolvable for an already-staged version.
    public string GetInstallerExecutableNameForVersion(string installerVersion)
    {
        var installerPath = GetInstallerPathForVersion(installerVersion);
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            var bundleExecutable = _fileSystem.Path.Combine(installerPath, MacAppBundleExecutableRelativePath);
            if (_fileSystem.File.Exists(bundleExecutable))
                return bundleExecutable;
        }
        return _fileSystem.Path.Combine(installerPath, _applicationConstants.InstallerExecutableName);
    }

    /// <summary>
    /// Mac installer zips ship a signed .app bundle.
    /// This is its executable
    /// </summary>
    private static readonly string MacAppBundleExecutableRelativePath = Path.Combine(
        "UiPath Installer.app", "Contents", "MacOS", "UiPath.Connected.Installer.Cli");

    public virtual async Task Install(string installerDownloadPath, string installerVersion)
    {
        // Target layout is ProductRoot/InstallerFolderName/installerVersion.
        var mcClaneFolder = GetInstallerPathForVersion(installerVersion);

        _logger.LogTrace("Installing {InstallerDownloadPath} {McClaneFolder}", installerDownloadPath, mcClaneFolder);

        // Any earlier contents of this version's folder are removed first so no files from a
        // previous staging survive.
        if (_fileSystem.Directory.Exists(mcClaneFolder))
        {
            _logger.LogTrace("Installation dir not empty. Clearing dir");
            _fileSystem.Directory.Delete(mcClaneFolder, true);
        }

        var topMcclaneFolder = _fileSystem.Directory.GetParent(mcClaneFolder)?.FullName;
        if (topMcclaneFolder == null)
            throw new InvalidOperationException("mcClaneFolder has no parent");

        var installationFolder = topMcclaneFolder;

        // Might already exist if this is not the first installation
        if (!_fileSystem.Directory.Exists(installationFolder))
        {
            _fileSystem.Directory.CreateDirectory(installationFolder);
        }

        var copied = false;
        //let it run in background
        await Task.Run(() =>
        {
            try
            {
                var temporaryFolder = _fileSystem.Path.Combine(_fileSystem.Path.GetTempPath(),
                    _fileSystem.Path.GetFileNameWithoutExtension(_fileSystem.Path.GetRandomFileName()));

                _fileSystem.Directory.CreateDirectory(temporaryFolder);
                // Extracts to a random temp folder first, so the version folder only ever receives
                // copied files.
                ZipFile.ExtractToDirectory(installerDownloadPath, temporaryFolder);

                var filesRoot = _fileSystem.Path.Combine(temporaryFolder, FilesRootFolderName);
                if (_fileSystem.Directory.Exists(filesRoot))
                {
                    SimpleCopy(filesRoot, mcClaneFolder);
                }
                else
                {
                    SimpleCopy(temporaryFolder, mcClaneFolder);
                }
                copied = true;

                _fileSystem.Directory.Delete(temporaryFolder, true);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error extracting installer");
            }
        });

        // On the Mac the bundle binary counts when present, otherwise the loose executable; either
        // one is taken as a finished installation.
        if (!copied || !_fileSystem.File.Exists(GetInstallerExecutableNameForVersion(installerVersion)))
        {
            // If this exception is thrown then the installation procedure could not be finished.
            throw new InvalidOperationException("Installation failed: McClane missing");
        }
    }

    /// <inheritdoc />
    /// <remarks>
    /// <para>
    /// For every file the package would place under the installer folder, the file is there and is the byte
    /// length the archive recorded.
    /// If any entry sits under <c>Files/</c>, only those entries are checked, with the prefix stripped
    /// (<see cref="Install"/>'s staging rule).
    /// An archive with no wrapper carries every entry at top level, and all of them are checked.
    /// </para>
    /// <para>
    /// A folder holding the version and no file of the package yields <c>false</c>, as does an archive
    /// which cannot be read at all: either means nothing is staged and an acquisition is needed.
    /// </para>
    /// </remarks>
    public bool IsStagedComplete(string installerDownloadPath, string installerVersion)
    {
        var installerFolder = GetInstallerPathForVersion(installerVersion);
        try
        {
            using var archive = ZipFile.OpenRead(installerDownloadPath);
            // Ordinal, case-sensitive prefix test, matching how Install looks for the Files
            // folder.
            var hasFilesRoot = archive.Entries.Any(e => e.FullName.StartsWith(FilesRootEntryPrefix, StringComparison.Ordinal));
            foreach (var entry in archive.Entries)
            {
                // Entries ending in "/" are directory records and carry no file to compare.
                if (entry.FullName.EndsWith("/", StringComparison.Ordinal))
                    continue;

                var relativePath = entry.FullName;
                if (hasFilesRoot)
                {
                    if (!relativePath.StartsWith(FilesRootEntryPrefix, StringComparison.Ordinal))
                        continue;
                    relativePath = relativePath[FilesRootEntryPrefix.Length..];
                }

                var staged = _fileSystem.FileInfo.New(_fileSystem.Path.Combine(
                    installerFolder, relativePath.Replace('/', _fileSystem.Path.DirectorySeparatorChar)));
                // Only presence and the uncompressed byte length are compared, not the file
                // contents.
                if (!staged.Exists || staged.Length != entry.Length)
                {
                    _logger.LogWarning(
                        "Staged installer {InstallerVersion} is incomplete: {Entry} is {State}",
                        installerVersion, entry.FullName,
                        staged.Exists ? $"{staged.Length} bytes, expected {entry.Length}" : "missing");
                    return false;
                }
            }
            return true;
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Could not verify staged installer {InstallerVersion} against {Zip}",
                installerVersion, installerDownloadPath);
            return false;
        }
    }

    public bool Uninstall(string installerVersion)
    {
        try
        {
            var installerPath = GetInstallerPathForVersion(installerVersion);
            _logger.LogTrace("Install directory: {InstallDir}", installerPath);

            // Removes the parent installer folder, so every staged version goes, not just this
            // one.
            var topMcClaneFolder = _fileSystem.Directory.GetParent(installerPath);
            _logger.LogTrace("Deleting directory: {TopMcClaneFolder}", topMcClaneFolder);

            if (topMcClaneFolder != null) _fileSystem.Directory.Delete(topMcClaneFolder.FullName, true);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error uninstalling installer version {InstallerVersion}", installerVersion);
            return false;
        }

        return true;
    }

    private void SimpleCopy(string sourceDir, string destinationDir)
    {
        try
        {
            var dir = new DirectoryInfo(sourceDir);
            var dirs = dir.GetDirectories();
            var files = dir.GetFiles();

            _fileSystem.Directory.CreateDirectory(destinationDir);

            foreach (var file in files)
            {
                var temppath = _fileSystem.Path.Combine(destinationDir, file.Name);
                // Up to three attempts per file with 500 ms between them; a file that still fails
                // is logged and the copy is aborted with an exception.
                var nrRetries = 3;
                FileInfo? newFile = null;
                while (newFile == null && --nrRetries >= 0)
                {
                    try
                    {
                        // CopyTo does not overwrite, so copying onto an existing file fails and
                        // uses up the retries.
                        newFile = file.CopyTo(temppath);
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, "Error copying file {FileName} to {NewFileName}", file.Name, temppath);
                        Thread.Sleep(500);
                    }
                }
                if (newFile == null)
                    throw new IOException($"Could not copy {file.Name} to {temppath}");
            }

            if (dirs.Length > 0)
            {
                foreach (var subdir in dirs)
                {
                    SimpleCopy(subdir.FullName, _fileSystem.Path.Combine(destinationDir, subdir.Name));
                }
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error while copying files from {SourceDir} to {DestinationDir}", sourceDir, destinationDir);
            throw;
        }
    }
}
