/*
 * Stages a versioned Installer from a downloaded zip into the product's Installer folder, verifies
 * an existing staging against that zip, moves macOS bundles to the ".noindex" name, and deletes
 * the whole Installer folder. Install takes one of two paths. A zip with AppleDouble entries goes
 * through the injected archive and ends with a marker file. Any other zip is extracted with
 * System.IO.Compression and copied. IsStagedComplete relies on the marker and on file sizes, and
 * for signed zips also on bundle contents and ownership. Registration hooks run around moves and
 * deletes, and the process probe stops MigrateToNoindex from moving a bundle in use.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Abstractions;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using UiPath.Connected.Updater.Core.ApplicationConstants;

namespace UiPath.Connected.Updater.Core.Installation;

internal class InstallerInstaller : IInstallerInstaller
{
    /// <summary>
    /// Notified when a version folder is staged or migrated, and before the Installer folder is
    /// deleted; the default implementation does nothing.
    /// </summary>
    private readonly IInstallerBundleRegistration _registration;

    // Non-Windows shells ship the installer inside a .app bundle.
    private static readonly string[] MacAppBundleExecutableRelativePaths =
    [
        // ".noindex" keeps the bundle out of Spotlight; the executable is identical.
        Path.Combine("UiPath Installer.app.noindex", "Contents", "MacOS", "UiPath.Connected.Installer.Cli"),
        Path.Combine("UiPath Installer.app", "Contents", "MacOS", "UiPath.Connected.Installer.Cli")
    ];
    private const string AppBundleName = "UiPath Installer.app";
    private const string NoindexBundleName = "UiPath Installer.app.noindex";

    // The flat shim carries the path of the bundle it launches; finding the .noindex path
    // in it shows the shim can serve that name. The cap bounds the read.
    private const string FlatShimName = "UiPath.Connected.Installer.Cli";
    /// <summary>
    /// 4 * 1024 * 1024 = 4,194,304 bytes; a longer shim is searched only within its first 4 MiB.
    /// </summary>
    private const int MaxShimBytes = 4 * 1024 * 1024;
    /// <summary>
    /// Matched byte for byte with no decoding, so the shim must contain exactly this UTF-8 sequence
    /// with '/' separators.
    /// </summary>
    private static readonly byte[] ShimNoindexTarget = "UiPath Installer.app.noindex/Contents/MacOS"u8.ToArray();

    // The folder the Installer zip may nest its files in.
    private const string FilesRootFolderName = "Files";
    /// <summary>
    /// Zip entry names always use '/', so this prefix both detects the nested layout and is
    /// stripped from each entry in IsStagedComplete.
    /// </summary>
    private const string FilesRootEntryPrefix = "Files/";
    /// <summary>
    /// An empty file written as the last step of StagePreservingSignatures; IsStagedComplete treats
    /// a signed staging without it as unfinished.
    /// </summary>
    private const string MarkerFileName = ".uipath-full-signature";

    private readonly IApplicationConstants _applicationConstants;
    private readonly IFileSystem _fileSystem;
    private readonly ILogger<InstallerInstaller> _logger;
    /// <summary>
    /// Does ditto-style extraction, tree moves and ownership checks; the default implementation
    /// throws on each of these calls.
    /// </summary>
    private readonly IMetadataPreservingArchive _archive;
    /// <summary>
    /// Asked by MigrateToNoindex whether any process runs from the .app bundle before that bundle
    /// is moved.
    /// </summary>
    private readonly IRunningProcessProbe _processProbe;

    /// <summary>
    /// The shorter constructors chain down to the full one and fill in what they lack with
    /// UnavailableMetadataPreservingArchive, NoOpInstallerBundleRegistration or a new
    /// RunningProcessProbe. Built this way, Install throws for any zip that carries AppleDouble
    /// entries.
    /// </summary>
    public InstallerInstaller(
        IApplicationConstants applicationConstants,
        IFileSystem fileSystem,
        ILogger<InstallerInstaller> logger)
        : this(applicationConstants, fileSystem, logger, new UnavailableMetadataPreservingArchive(),
            new NoOpInstallerBundleRegistration())
    {
    }

    public InstallerInstaller(
        IApplicationConstants applicationConstants,
        IFileSystem fileSystem,
        ILogger<InstallerInstaller> logger,
        IMetadataPreservingArchive archive)
        : this(applicationConstants, fileSystem, logger, archive, new NoOpInstallerBundleRegistration())
    {
    }

    public InstallerInstaller(
        IApplicationConstants applicationConstants,
        IFileSystem fileSystem,
        ILogger<InstallerInstaller> logger,
        IMetadataPreservingArchive archive,
        IInstallerBundleRegistration registration)
        : this(applicationConstants, fileSystem, logger, archive, registration, new RunningProcessProbe())
    {
    }

    public InstallerInstaller(
        IApplicationConstants applicationConstants,
        IFileSystem fileSystem,
        ILogger<InstallerInstaller> logger,
        IMetadataPreservingArchive archive,
        IInstallerBundleRegistration registration,
        IRunningProcessProbe processProbe)
    {
        _processProbe = processProbe;
        _registration = registration;
        _applicationConstants = applicationConstants;
        _fileSystem = fileSystem;
        _logger = logger;
        _archive = archive;
    }

    /// <summary>
    /// Joins ProductRoot, InstallerFolderName and the version. For example, "/opt/p", "Installer"
    /// and "1.2" give "/opt/p/Installer/1.2". Nothing is checked or created here.
    /// </summary>
    public string GetInstallerPathForVersion(string installerVersion)
    {
        var productRoot = _applicationConstants.ProductRoot;
        var installerDir = _fileSystem.Path.Combine(productRoot, _applicationConstants.InstallerFolderName);
        installerDir = _fileSystem.Path.Combine(installerDir, installerVersion);
        return installerDir;
    }

    /// <summary>
    /// Returns a path whether or not the file exists, so callers check existence themselves.
    /// </summary>
    public string GetInstallerExecutableNameForVersion(string installerVersion)
    {
        var installerDir = GetInstallerPathForVersion(installerVersion);

        // Off Windows, the .noindex bundle is tried before the .app one, so a migrated staging
        // wins over a leftover. The flat InstallerExecutableName under the version folder is
        // returned on Windows, or when neither bundle executable exists.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            foreach (var relative in MacAppBundleExecutableRelativePaths)
            {
                var bundleExe = _fileSystem.Path.Combine(installerDir, relative);
                if (_fileSystem.File.Exists(bundleExe))
                    return bundleExe;
            }
        }

        return _fileSystem.Path.Combine(installerDir, _applicationConstants.InstallerExecutableName);
    }

    /// <summary>
    /// Replaces any earlier staging of this version. It throws InvalidOperationException if signed
    /// staging fails or if the executable is missing afterwards.
    /// </summary>
    public virtual async Task Install(string installerDownloadPath, string installerVersion)
    {
        var mcClaneFolder = GetInstallerPathForVersion(installerVersion);
        _logger.LogTrace(
            "Installing {InstallerDownloadPath} {McClaneFolder}",
            installerDownloadPath,
            mcClaneFolder
        );

        // Clearing the folder first means the final existence check can only succeed on files from
        // this run.
        if (_fileSystem.Directory.Exists(mcClaneFolder))
        {
            _logger.LogTrace("Installation dir not empty. Clearing dir");
            _fileSystem.Directory.Delete(mcClaneFolder, recursive: true);
        }

        // The version folder's parent is the Installer folder; it is created here so the copy or
        // the tree move has a place to land.
        var parentDir = _fileSystem.Directory.GetParent(mcClaneFolder)?.FullName
                        ?? throw new InvalidOperationException("mcClaneFolder has no parent");

        var mcClaneInstallerFolder = parentDir;

        if (!_fileSystem.Directory.Exists(mcClaneInstallerFolder))
        {
            _fileSystem.Directory.CreateDirectory(mcClaneInstallerFolder);
        }

        Exception? signatureStagingFailure = null;
        var copied = false;
        // The work runs on a pool thread. Its outcome returns through the captured
        // signatureStagingFailure and copied, which are read only after the await completes.
        await Task.Run(() =>
        {
            // An error before the copy finishes, including an unreadable zip in
            // CarriesSignatureMetadata, lands in the outer catch with copied still false. Install
            // then throws the "McClane missing" exception.
            try
            {
                // A random file name with its extension stripped serves as a fresh directory name
                // under the system temp folder.
                var tempFolderPath = _fileSystem.Path.Combine(
                    _fileSystem.Path.GetTempPath(),
                    _fileSystem.Path.GetFileNameWithoutExtension(_fileSystem.Path.GetRandomFileName()));

                // A zip with AppleDouble entries must come through /usr/bin/ditto; System.IO.Compression
                // would store them as files and fail the signature. Without metadata there is nothing to preserve.
                if (CarriesSignatureMetadata(installerDownloadPath))
                {
                    // The failure is stored rather than logged so Install can rethrow it with its
                    // cause. The return skips the System.IO.Compression path completely.
                    try
                    {
                        StagePreservingSignatures(installerDownloadPath, tempFolderPath, mcClaneFolder);
                        copied = true;
                    }
                    catch (Exception ex)
                    {
                        signatureStagingFailure = ex;
                    }
                    return;
                }

                _fileSystem.Directory.CreateDirectory(tempFolderPath);
                ZipFile.ExtractToDirectory(installerDownloadPath, tempFolderPath);

                _fileSystem.Directory.CreateDirectory(mcClaneFolder);

                _registration.HideVersionFolder(mcClaneFolder);

                var filesRoot = _fileSystem.Path.Combine(tempFolderPath, FilesRootFolderName);
                // With a top-level Files folder only its contents are staged, so "Files/a.dll"
                // lands as "<version>/a.dll"; otherwise the whole extraction is staged.
                var sourceDir = _fileSystem.Directory.Exists(filesRoot) ? filesRoot : tempFolderPath;
                if (ShimSupportsNoindex(sourceDir))
                    // Before the copy, so the bundle is copied under its final name.
                    RenameBundleToNoindex(sourceDir);
                SimpleCopy(sourceDir, mcClaneFolder);
                // Set before the temp folder is deleted, so a failure there is only logged, and
                // Install still succeeds if the executable exists.
                copied = true;

                _fileSystem.Directory.Delete(tempFolderPath, recursive: true);
            }
            catch (Exception ex)
            {
                // Don't rethrow: the existence check below reports a failed installation.
                _logger.LogError(ex, "Error extracting installer");
            }
        });

        // Checked before copied so a signed-staging failure surfaces with its own message and
        // inner exception.
        if (signatureStagingFailure != null)
            throw new InvalidOperationException(
                "Installation failed: staging the Installer with its signatures failed",
                signatureStagingFailure);

        // The executable lookup falls back to the flat name when no bundle executable exists, so
        // this check works for either layout.
        if (!copied || !_fileSystem.File.Exists(GetInstallerExecutableNameForVersion(installerVersion)))
        {
            throw new InvalidOperationException("Installation failed: McClane missing");
        }
    }

    /// <summary>
    /// Returns true only when every file entry of the zip exists at its staged path with the same
    /// length. For zips with AppleDouble entries it also requires the marker, every link entry
    /// present, no unknown file inside a bundle, and every item owned by the current user. Any
    /// exception yields false.
    /// </summary>
    public bool IsStagedComplete(string installerDownloadPath, string installerVersion)
    {
        var versionDir = GetInstallerPathForVersion(installerVersion);
        try
        {
            using var archive = ZipFile.OpenRead(installerDownloadPath);
            // Once any entry sits under "Files/", entries outside it are skipped below, matching
            // Install, which then stages only that folder.
            var filesLayout = archive.Entries.Any(entry => entry.FullName.StartsWith(FilesRootEntryPrefix, StringComparison.Ordinal));
            var hasSignatureMetadata = archive.Entries.Any(entry => IsAppleDouble(entry.FullName));
            // The marker is written only after a ditto staging has landed whole, so its absence
            // is exactly a staging that stopped midway.
            if (hasSignatureMetadata && !_fileSystem.File.Exists(_fileSystem.Path.Combine(versionDir, MarkerFileName)))
            {
                _logger.LogWarning("Staged installer {InstallerVersion} lacks its full-signature marker", installerVersion);
                return false;
            }
            // When a .noindex bundle is present, .app entries are looked up under that name. For
            // example, "UiPath Installer.app/Contents/Info.plist" is checked as "UiPath
            // Installer.app.noindex/Contents/Info.plist".
            var noindexStaged = _fileSystem.Directory.Exists(_fileSystem.Path.Combine(versionDir, NoindexBundleName));
            var zipFiles = new HashSet<string>(StringComparer.Ordinal);
            foreach (var entry in archive.Entries)
            {
                // Directory entries end in '/' and AppleDouble entries are never staged as files,
                // so neither is compared.
                if (entry.FullName.EndsWith("/", StringComparison.Ordinal) || IsAppleDouble(entry.FullName))
                    continue;

                var relative = entry.FullName;
                if (filesLayout)
                {
                    if (!relative.StartsWith(FilesRootEntryPrefix, StringComparison.Ordinal))
                        continue;
                    relative = relative[FilesRootEntryPrefix.Length..];
                }
                relative = MapToStagedName(relative, noindexStaged);
                // The set holds the mapped names so HasFileAddedToABundle can compare on-disk
                // paths with it directly.
                zipFiles.Add(relative);
                var target = _fileSystem.Path.Combine(versionDir, relative.Replace('/', _fileSystem.Path.DirectorySeparatorChar));
                // A zip link entry stores its target path as data, so its length says nothing
                // about what lands on disk, and only existence is checked. IsUnixSymlink reads the
                // mode from the upper 16 bits: mode 0xA1FF masked with 0xF000 gives 0xA000 (a
                // link), while 0x81A4 gives 0x8000 (a regular file).
                if (hasSignatureMetadata && IsUnixSymlink(entry))
                {
                    if (_fileSystem.File.Exists(target) || _fileSystem.Directory.Exists(target))
                        continue;
                    _logger.LogWarning("Staged installer {InstallerVersion} is incomplete: link {Entry} is missing", installerVersion, entry.FullName);
                    return false;
                }
                var file = _fileSystem.FileInfo.New(target);
                // For example, an entry of 2048 bytes staged as 1024 bytes logs "1024 bytes,
                // expected 2048" and fails the check.
                if (!file.Exists || file.Length != entry.Length)
                {
                    _logger.LogWarning(
                        "Staged installer {InstallerVersion} is incomplete: {Entry} is {State}",
                        installerVersion,
                        entry.FullName,
                        file.Exists ? $"{file.Length} bytes, expected {entry.Length}" : "missing");
                    return false;
                }
            }
            // Zips without signature metadata were staged by SimpleCopy, so the bundle and
            // ownership scans apply only to ditto stagings.
            if (!hasSignatureMetadata)
                return true;
            if (HasFileAddedToABundle(versionDir, zipFiles, installerVersion))
                return false;
            // Runs last, after the size and bundle checks have passed.
            var foreignOwner = _archive.FindEntryNotOwnedByCurrentUser(versionDir);
            if (foreignOwner != null)
            {
                _logger.LogWarning("Staged installer {InstallerVersion} is not ours: {Entry} has another owner", installerVersion, foreignOwner);
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Could not verify staged installer {InstallerVersion} against {Zip}",
                installerVersion,
                installerDownloadPath
            );
            return false;
        }
    }

    // Moving a live bundle would pull the executable out from under the running Installer,
    // so the move only happens while nothing runs from the bundle.
    public void MigrateToNoindex(string installerVersion)
    {
        // Does nothing outside macOS. Every exception below is logged as a warning and swallowed,
        // so callers never see one from this method.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            return;

        try
        {
            var versionDir = GetInstallerPathForVersion(installerVersion);
            var appBundle = _fileSystem.Path.Combine(versionDir, AppBundleName);
            var noindexBundle = _fileSystem.Path.Combine(versionDir, NoindexBundleName);
            // A symlinked bundle would redirect the move outside the staging folder.
            if (!_fileSystem.Directory.Exists(appBundle)
                || (_fileSystem.File.GetAttributes(appBundle) & FileAttributes.ReparsePoint) != 0
                || _fileSystem.Directory.Exists(noindexBundle))
                return;

            // Reads the flat shim at the version root; if it lacks the .noindex path, the .app
            // name is kept.
            if (!ShimSupportsNoindex(versionDir))
            {
                _logger.LogTrace("Installer {InstallerVersion} has a shim without the {Bundle} fallback; not migrating it", installerVersion, NoindexBundleName);
                return;
            }

            // A false return means the process list could not be read; this is treated like a
            // running bundle and leaves the bundle in place.
            if (!_processProbe.TryAnyRunningFrom(appBundle, out var running))
            {
                _logger.LogWarning("Could not list processes; leaving Installer {InstallerVersion} as {Bundle}", installerVersion, AppBundleName);
                return;
            }
            if (running)
            {
                _logger.LogTrace("Installer {InstallerVersion} is running; not migrating it to {Bundle} yet", installerVersion, NoindexBundleName);
                return;
            }

            // Registration follows the move: the old .app path is unregistered and the version
            // folder is hidden again in its new layout.
            _fileSystem.Directory.Move(appBundle, noindexBundle);
            _registration.UnregisterBundle(appBundle);
            _registration.HideVersionFolder(versionDir);
            _logger.LogInformation("Migrated Installer {InstallerVersion} to {Bundle}", installerVersion, NoindexBundleName);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not migrate Installer {InstallerVersion} to {Bundle}", installerVersion, NoindexBundleName);
        }
    }

    // Entries below "UiPath Installer.app/" live in "UiPath Installer.app.noindex/" once staged so.
    private static string MapToStagedName(string relative, bool noindexStaged) =>
        noindexStaged && relative.StartsWith($"{AppBundleName}/", StringComparison.Ordinal)
            ? NoindexBundleName + relative[AppBundleName.Length..]
            : relative;

    /// <summary>
    /// Returns false off macOS and on any read error, such as a missing shim, so callers keep the
    /// .app name.
    /// </summary>
    private bool ShimSupportsNoindex(string dir)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            return false;

        try
        {
            var shimPath = _fileSystem.Path.Combine(dir, FlatShimName);
            using var stream = _fileSystem.File.OpenRead(shimPath);
            // Math.Min caps the buffer at MaxShimBytes. The loop keeps reading because one Read
            // may return fewer bytes than asked, and stops early at end of stream.
            var buffer = new byte[(int)Math.Min(stream.Length, MaxShimBytes)];
            int read = 0;
            while (read < buffer.Length)
            {
                int count = stream.Read(buffer, read, buffer.Length - read);
                if (count <= 0) break;
                read += count;
            }
            return IndexOf(buffer, read, ShimNoindexTarget) >= 0;
        }
        catch (Exception ex)
        {
            _logger.LogTrace(ex, "Could not read the flat shim in {Dir}", dir);
            return false;
        }
    }

    /// <summary>
    /// A naive search over the first length bytes. If length is shorter than the needle, the loop
    /// never runs and -1 is returned.
    /// </summary>
    private static int IndexOf(byte[] haystack, int length, byte[] needle)
    {
        for (int start = 0; start <= length - needle.Length; start++)
        {
            int i = 0;
            while (i < needle.Length && haystack[start + i] == needle[i]) i++;
            if (i == needle.Length)
                return start;
        }
        return -1;
    }

    private void RenameBundleToNoindex(string sourceDir)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            return;

        // Best-effort rename: a failure keeps the .app name, which the executable lookup still finds.
        try
        {
            // Moves only when the .app exists and no .noindex does, so an existing .noindex folder
            // is never overwritten.
            var appBundle = _fileSystem.Path.Combine(sourceDir, AppBundleName);
            var noindexBundle = _fileSystem.Path.Combine(sourceDir, NoindexBundleName);
            if (_fileSystem.Directory.Exists(appBundle) && !_fileSystem.Directory.Exists(noindexBundle))
                _fileSystem.Directory.Move(appBundle, noindexBundle);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not rename {Bundle} to {Noindex} while staging; keeping the .app name", AppBundleName, NoindexBundleName);
        }
    }

    /// <summary>
    /// Deletes the parent of the version folder, which is the whole Installer folder with every
    /// version in it, not just installerVersion. Returns false on any error and true otherwise,
    /// including when there is no parent.
    /// </summary>
    public bool Uninstall(string installerVersion)
    {
        try
        {
            var installDir = GetInstallerPathForVersion(installerVersion);
            _logger.LogTrace("Install directory: {InstallDir}", installDir);

            var topMcClaneFolder = _fileSystem.Directory.GetParent(installDir);
            _logger.LogTrace("Deleting directory: {TopMcClaneFolder}", topMcClaneFolder);
            if (topMcClaneFolder != null)
            {
                // Must run before the delete because it enumerates the version folders that the
                // delete removes; its own errors are swallowed so the delete still happens.
                UnregisterEveryVersion(topMcClaneFolder.FullName);
                _fileSystem.Directory.Delete(topMcClaneFolder.FullName, recursive: true);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Error uninstalling installer version {InstallerVersion}",
                installerVersion
            );
            return false;
        }
        return true;
    }

    // The Installer folder goes away wholesale, so every version in it is unregistered first.
    private void UnregisterEveryVersion(string installerRoot)
    {
        try
        {
            // ToList finishes the listing before any registration call can touch the folders.
            foreach (var versionDir in _fileSystem.Directory.EnumerateDirectories(installerRoot).ToList())
                _registration.UnregisterVersion(versionDir);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not unregister the Installer versions under {InstallerRoot}", installerRoot);
        }
    }

    /// <summary>
    /// Returns true at the first file, or linked directory, inside a top-level .app or .app.noindex
    /// bundle whose relative path is not in stagedEntries. Files outside bundles are not scanned.
    /// </summary>
    private bool HasFileAddedToABundle(string mcClaneFolder, HashSet<string> stagedEntries, string installerVersion)
    {
        bool IsAddedToTheBundle(string path)
        {
            // For example, folder "/r/1.0" and path "/r/1.0/UiPath Installer.app/Contents/x" give
            // "UiPath Installer.app/Contents/x" in the zip's '/' form.
            var entry = path[mcClaneFolder.Length..].TrimStart(_fileSystem.Path.DirectorySeparatorChar)
                .Replace(_fileSystem.Path.DirectorySeparatorChar, '/');
            if (stagedEntries.Contains(entry))
                return false;
            _logger.LogWarning("Staged installer {InstallerVersion} has {File}, which its zip does not carry", installerVersion, entry);
            return true;
        }

        // The scan does not follow reparse points: a linked directory inside a bundle
        // counts as an entry of its own, which the zip must carry.
        var pending = new Stack<string>(_fileSystem.Directory.EnumerateDirectories(mcClaneFolder, "*.app").Concat(_fileSystem.Directory.EnumerateDirectories(mcClaneFolder, "*.app.noindex")));
        // Plain directories are never looked up themselves, since the set holds only file and link
        // entries; they are pushed and their contents scanned.
        while (pending.Count > 0)
        {
            var current = pending.Pop();
            foreach (var file in _fileSystem.Directory.EnumerateFiles(current))
            {
                if (IsAddedToTheBundle(file))
                    return true;
            }
            foreach (var subDir in _fileSystem.Directory.EnumerateDirectories(current))
            {
                var subDirAttributes = _fileSystem.File.GetAttributes(subDir);
                if ((subDirAttributes & FileAttributes.ReparsePoint) != 0)
                {
                    if (IsAddedToTheBundle(subDir))
                        return true;
                    continue;
                }
                pending.Push(subDir);
            }
        }
        return false;
    }

    // Apple double members of the zip: metadata carriers the safe extraction drops, which
    // only a ditto staging keeps and only the marker later vouches for.
    private static bool CarriesSignatureMetadata(string zipPath)
    {
        // Opens the zip only to scan entry names; a corrupt zip throws to the caller.
        using var archive = ZipFile.OpenRead(zipPath);
        return archive.Entries.Any(entry => IsAppleDouble(entry.FullName));
    }

    // The Unix mode sits in the upper 16 bits of the external attributes; S_IFLNK marks a symbolic link.
    private static bool IsUnixSymlink(ZipArchiveEntry entry) =>
        (entry.ExternalAttributes >> 16 & 0xF000) == 0xA000;

    /// <summary>
    /// Writing the marker is the final step, after the tree move and both hide calls, so its
    /// presence means every earlier step finished. On failure the partial version folder is removed
    /// and the exception rethrown. The temp folder is removed either way, and cleanup errors are
    /// only logged.
    /// </summary>
    private void StagePreservingSignatures(string zipPath, string tempFolderPath, string mcClaneFolder)
    {
        try
        {
            _archive.Extract(zipPath, tempFolderPath);

            var filesRoot = _fileSystem.Path.Combine(tempFolderPath, FilesRootFolderName);
            var sourceDir = _fileSystem.Directory.Exists(filesRoot) ? filesRoot : tempFolderPath;
            // In the temp staging, before the tree move, so the bundle moves under its final name.
            if (ShimSupportsNoindex(sourceDir))
                RenameBundleToNoindex(sourceDir);
            _registration.HideVersionFolder(sourceDir);
            _archive.MoveTree(sourceDir, mcClaneFolder);
            _registration.HideVersionFolder(mcClaneFolder);
            _fileSystem.File.WriteAllText(_fileSystem.Path.Combine(mcClaneFolder, MarkerFileName), string.Empty);
        }
        catch
        {
            // A partial move would pass File.Exists; without the marker the next run re-stages.
            try
            {
                if (_fileSystem.Directory.Exists(mcClaneFolder))
                    _fileSystem.Directory.Delete(mcClaneFolder, recursive: true);
            }
            catch (Exception cleanupEx)
            {
                _logger.LogWarning(cleanupEx, "Could not remove the failed staging at {McClaneFolder}; it has no marker, so it is re-staged", mcClaneFolder);
            }
            throw;
        }
        finally
        {
            try
            {
                if (_fileSystem.Directory.Exists(tempFolderPath))
                    _fileSystem.Directory.Delete(tempFolderPath, recursive: true);
            }
            catch (Exception cleanupEx)
            {
                _logger.LogWarning(cleanupEx, "Could not delete the staging temp folder {TempFolderPath}", tempFolderPath);
            }
        }
    }

    /// <summary>
    /// Looks only at the last path segment after trimming a trailing '/'. So "__MACOSX/._lib" and
    /// the directory "x/._y/" both count, while "a._b" does not. A name with no '/' gives
    /// LastIndexOf -1, so the whole name is tested.
    /// </summary>
    private static bool IsAppleDouble(string entryName)
    {
        var name = entryName.TrimEnd('/');
        return name[(name.LastIndexOf('/') + 1)..].StartsWith("._", StringComparison.Ordinal);
    }

    /// <summary>
    /// Recursive copy. Each file gets up to three attempts 500 ms apart. A file that still fails
    /// aborts the copy with an exception, as do errors listing a folder.
    /// </summary>
    private void SimpleCopy(string sourceDir, string destinationDir)
    {
        try
        {
            var diri = new DirectoryInfo(sourceDir);
            var dirs = diri.GetDirectories();
            var files = diri.GetFiles();

            _fileSystem.Directory.CreateDirectory(destinationDir);

            foreach (var file in files)
            {
                var tempPath = _fileSystem.Path.Combine(destinationDir, file.Name);
                // retries starts at 3 and is decremented before the test, so attempts run at 2, 1
                // and 0, and the loop stops at -1. Each failed attempt, including the last, sleeps
                // 500 ms.
                var retries = 3;
                FileInfo? fi = null;
                while (fi == null && --retries >= 0)
                {
                    try
                    {
                        // CopyTo without overwrite throws if the target exists; Install has
                        // already deleted the version folder beforehand.
                        fi = file.CopyTo(tempPath);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error copying file {FileName} to {NewFileName}", file.Name, tempPath);
                        Thread.Sleep(500);
                    }
                }
                if (fi == null)
                    throw new IOException($"Could not copy {file.Name} to {tempPath}");
            }

            if (dirs.Length > 0)
            {
                foreach (var dir in dirs)
                {
                    var tempPath = _fileSystem.Path.Combine(destinationDir, dir.Name);
                    // Subfolders are copied depth first, after all files of the current folder.
                    SimpleCopy(dir.FullName, tempPath);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Error while copying files from {SourceDir} to {DestinationDir}",
                sourceDir,
                destinationDir
            );
            // Each recursion level logs before rethrowing, so one failure deep in the tree is
            // logged once per level.
            throw;
        }
    }
}
