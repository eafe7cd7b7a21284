/*
 * Packs a directory into a Zip archive or an LZip-compressed tar archive, and unpacks such
 * archives into a directory, reporting percent progress through an optional IProgress. On macOS
 * with the concrete file system, compression and tar-LZip extraction use System.IO.Compression and
 * System.Formats.Tar, so Unix modes and symbolic links are written and restored. Every other case
 * goes through SharpCompress writers and its reader. All paths share ReportProgress, passing
 * processedSize and lastReportedProgress by ref so that reports come in steps of at least one
 * percent. Extraction rejects any entry whose path would land outside the target directory.
 */
using System.Diagnostics;
using System.Formats.Tar;
using System.IO.Abstractions;
using System.IO.Compression;
using System.Runtime.InteropServices;
using SharpCompress.Common;
using SharpCompress.Compressors;
using SharpCompress.Compressors.Deflate;
using SharpCompress.Compressors.LZMA;
using SharpCompress.Readers;
using SharpCompress.Writers.Tar;
using SharpCompress.Writers.Zip;
using ArchiveType = SharpCompress.Common.ArchiveType;
using CompressionMode = SharpCompress.Compressors.CompressionMode;

namespace UiPath.Connected.Package.Api.Patching.Compression;

public class PackageCompressionService : ICompressionService
{
    /// <summary>
    /// Culture-sensitive, case-sensitive comparer fixed to en-US, so the order of archive entries
    /// does not change with the machine's current culture.
    /// </summary>
    private static readonly StringComparer Comparer = StringComparer.Create(new System.Globalization.CultureInfo("en-US"), false);

    /// <summary>
    /// Almost all file access goes through this abstraction. The macOS-only paths also call
    /// System.IO statics directly.
    /// </summary>
    private readonly IFileSystem _fileSystem;

    public PackageCompressionService(IFileSystem fileSystem)
    {
        _fileSystem = fileSystem;
    }

    /// <summary>
    /// Creates the target directory first. On macOS with the concrete file system, only archives
    /// carrying the LZip signature go to the System.Formats.Tar extractor. Zip archives, and every
    /// archive on other platforms, are read by ReaderFactory, which detects the format from the
    /// stream. totalOutputSize is the byte count that progress is measured against.
    /// </summary>
    public void UncompressPackage(
        string zipFilePath,
        string directory,
        long totalOutputSize = 0,
        IProgress<double>? progress = null)
    {
        _fileSystem.Directory.CreateDirectory(directory);

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) && IsRealFileSystem() && IsLZip(zipFilePath))
        {
            UncompressTarLzMac(zipFilePath, directory, totalOutputSize, progress);
            return;
        }

        using var archiveStream = _fileSystem.File.OpenRead(zipFilePath);
        UncompressUsingReader(archiveStream, directory, totalOutputSize, progress);
    }

    /// <summary>
    /// Streams each file entry to disk in 80 KB chunks and reports progress after every chunk. It
    /// sends a final 100 when throttling left the last report below it.
    /// </summary>
    private void UncompressUsingReader(
        Stream archiveStream,
        string directory,
        long totalSize,
        IProgress<double>? progress)
    {
        using (var reader = ReaderFactory.Open(archiveStream))
        {
            // Zip entry times are read back as UTC, which matches CompressAsZip storing the UTC
            // clock value in the zip's local-time field; other archive types are converted with
            // ToUniversalTime.
            var isLocalTime = reader.ArchiveType == ArchiveType.Zip;
            var canonicalDir = _fileSystem.Path.GetFullPath(directory);
            // The trailing separator makes the prefix check exact: with root /out, the path
            // /output/x fails because it does not start with /out/.
            var rootPrefix = canonicalDir.EndsWith(_fileSystem.Path.DirectorySeparatorChar)
                ? canonicalDir
                : canonicalDir + _fileSystem.Path.DirectorySeparatorChar;

            var processedSize = 0L;
            var lastReportedProgress = 0.0;
            progress?.Report(0);

            while (reader.MoveToNextEntry())
            {
                // Directory entries are skipped, and parent folders are created from each file's
                // path instead, so empty directories in the archive are not recreated.
                if (reader.Entry.IsDirectory)
                {
                    continue;
                }

                // GetFullPath collapses ../ segments before the prefix check, so an entry such as
                // ../x.txt resolves outside the root and is rejected.
                var targetPath = _fileSystem.Path.GetFullPath(Path.Combine(directory, reader.Entry.Key));
                if (!targetPath.StartsWith(rootPrefix, StringComparison.Ordinal))
                {
                    throw new System.IO.IOException($"Refusing entry outside extraction root: {reader.Entry.Key}");
                }

                _fileSystem.Directory.CreateDirectory(_fileSystem.Path.GetDirectoryName(targetPath));

                using (var entryStream = reader.OpenEntryStream())
                using (var outputStream = _fileSystem.FileStream.New(targetPath, FileMode.Create, FileAccess.Write))
                {
                    var buffer = new byte[81920];
                    int bytesRead;
                    while ((bytesRead = entryStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        outputStream.Write(buffer, 0, bytesRead);

                        ReportProgress(progress, ref processedSize, totalSize, ref lastReportedProgress, bytesRead);
                    }

                    outputStream.Flush();
                }

                if (reader.Entry.LastModifiedTime.HasValue)
                {
                    var modifiedTime = reader.Entry.LastModifiedTime.Value;
                    modifiedTime = isLocalTime
                        ? DateTime.SpecifyKind(modifiedTime, DateTimeKind.Utc)
                        : modifiedTime.ToUniversalTime();

                    // A failure to set the time is retried inside TrySetLastWriteTimeUtc, and only
                    // the final IOException stops extraction.
                    TrySetLastWriteTimeUtc(_fileSystem, targetPath, modifiedTime);
                }
            }

            if (progress != null && lastReportedProgress < 100)
            {
                progress.Report(100);
            }
        }
    }

    /// <summary>
    /// Lists every file under directory recursively and sorts the list. It computes the byte total
    /// only when progress is requested, then picks a writer by format and platform.
    /// </summary>
    public void CompressPackagePayload(
        string directory,
        string zipFilePath,
        CompressionFormat compressionFormat,
        IProgress<double>? progress = null)
    {
        // false sorts before true, so files named contents.json are written after all others.
        // Remaining ties are broken by full path using Comparer.
        var files = _fileSystem
            .DirectoryInfo.New(directory)
            .EnumerateFiles("*", SearchOption.AllDirectories)
            .OrderBy(fi => fi.Name.Equals("contents.json"))
            .ThenBy(fi => fi.FullName, Comparer)
            .ToList();

        // totalSize stays 1 when there is no progress, and it is forced to 1 for an empty or
        // all-zero-length tree, so the division in ReportProgress never has a zero divisor.
        var totalSize = 1L;
        var processedSize = 0L;
        var lastReportedProgress = 0.0;

        if (progress != null)
        {
            totalSize = files.Sum(fi => fi.Length);
            if (totalSize == 0)
            {
                totalSize = 1;
            }

            progress.Report(0);
        }

        // The macOS tar branch enumerates its own entries so that symbolic links become link
        // entries. totalSize still comes from the files list above.
        if (compressionFormat == CompressionFormat.TarLZip && RuntimeInformation.IsOSPlatform(OSPlatform.OSX) && IsRealFileSystem())
        {
            var macFiles = EnumerateMacEntries(directory);
            CompressAsTarLzMac(directory, zipFilePath, macFiles, progress, ref processedSize, totalSize, ref lastReportedProgress);

            if (progress != null && lastReportedProgress < 100)
            {
                progress.Report(100);
            }

            return;
        }

        if (compressionFormat == CompressionFormat.Zip && RuntimeInformation.IsOSPlatform(OSPlatform.OSX) && IsRealFileSystem())
        {
            CompressAsZipMac(directory, zipFilePath, files, progress, ref processedSize, totalSize, ref lastReportedProgress);

            if (progress != null && lastReportedProgress < 100)
            {
                progress.Report(100);
            }

            return;
        }

        // Reached on non-macOS systems, or when the file system is not the concrete one.
        switch (compressionFormat)
        {
            case CompressionFormat.Zip:
                CompressAsZip(directory, zipFilePath, files, progress, ref processedSize, totalSize, ref lastReportedProgress);
                break;
            case CompressionFormat.TarLZip:
                CompressAsTarLz(directory, zipFilePath, files, progress, ref processedSize, totalSize,
                    ref lastReportedProgress);
                break;
            default:
                throw new ArgumentException($"Unsupported compression format: {compressionFormat}", nameof(compressionFormat));
        }

        if (progress != null && lastReportedProgress < 100)
        {
            progress.Report(100);
        }
    }

    private void CompressAsZip(
        string directory,
        string zipFilePath,
        List<IFileInfo> files,
        IProgress<double>? progress,
        ref long processedSize,
        long totalSize,
        ref double lastReportedProgress)
    {
        using (var outputStream = _fileSystem.FileStream.New(zipFilePath, FileMode.Create, FileAccess.Write))
        using (var zipWriter = new ZipWriter(outputStream, new ZipWriterOptions(CompressionType.Deflate) { LeaveStreamOpen = false }))
        {
            foreach (var fileInfo in files)
            {
                var fullPath = fileInfo.FullName;
                var relativePath = _fileSystem.Path.GetRelativePath(directory, fullPath).Replace('\\', '/');
                // The UTC reading is relabeled as Local without shifting its value.
                // UncompressUsingReader relabels zip times back to UTC, so the clock digits
                // round-trip.
                var modifiedTime = DateTime.SpecifyKind(_fileSystem.File.GetLastWriteTimeUtc(fullPath), DateTimeKind.Local);

                using (var fileStream = _fileSystem.FileStream.New(fullPath, FileMode.Open, FileAccess.Read))
                {
                    var entryOptions = new ZipWriterEntryOptions
                    {
                        ModificationDateTime = modifiedTime
                    };
                    zipWriter.Write(relativePath, fileStream, entryOptions);

                    // Progress advances by the whole file length after each entry is written.
                    ReportProgress(progress, ref processedSize, totalSize, ref lastReportedProgress, fileInfo.Length);
                }
            }
        }
    }

    private void CompressAsTarLz(
        string directory,
        string zipFilePath,
        List<IFileInfo> files,
        IProgress<double>? progress,
        ref long processedSize,
        long totalSize,
        ref double lastReportedProgress)
    {
        // finalizeArchiveOnClose writes the tar end markers when the writer is disposed, and LZip
        // compresses the whole tar stream. Timestamps are passed as UTC.
        using (var outputStream = _fileSystem.FileStream.New(zipFilePath, FileMode.Create, FileAccess.Write))
        using (var tarWriter = new SharpCompress.Writers.Tar.TarWriter(outputStream, new TarWriterOptions(CompressionType.LZip, finalizeArchiveOnClose: true) { LeaveStreamOpen = false }))
        {
            foreach (var fileInfo in files)
            {
                var fullPath = fileInfo.FullName;
                var relativePath = _fileSystem.Path.GetRelativePath(directory, fullPath).Replace('\\', '/');
                var modifiedTime = _fileSystem.File.GetLastWriteTimeUtc(fullPath);

                using (var fileStream = _fileSystem.FileStream.New(fullPath, FileMode.Open, FileAccess.Read))
                {
                    tarWriter.Write(relativePath, fileStream, modifiedTime);

                    ReportProgress(progress, ref processedSize, totalSize, ref lastReportedProgress, fileInfo.Length);
                }
            }
        }
    }

    /// <summary>
    /// Adds bytesProcessed to the running total and reports only when the percentage has risen by
    /// at least one point since the last report. Example: with totalSize 1000 and 5-byte chunks,
    /// 0.5 is held back, 1.0 is reported, and the next report waits for 2.0.
    /// </summary>
    private static void ReportProgress(
        IProgress<double>? progress,
        ref long processedSize,
        long totalSize,
        ref double lastReportedProgress,
        long bytesProcessed)
    {
        if (progress == null)
        {
            return;
        }

        processedSize += bytesProcessed;
        var progressValue = (double)processedSize / totalSize * 100.0;
        if (progressValue - lastReportedProgress >= 1.0)
        {
            lastReportedProgress = progressValue;
            progress.Report(progressValue);
        }
    }

    /// <summary>
    /// The macOS branches call System.IO statics such as File.CreateSymbolicLink and new FileInfo,
    /// which bypass the abstraction, so they run only when the injected file system is the concrete
    /// one.
    /// </summary>
    private bool IsRealFileSystem() => _fileSystem is System.IO.Abstractions.FileSystem;

    /// <summary>
    /// Checks for the four ASCII bytes LZIP at the start of the file. A file shorter than four
    /// bytes counts as not LZip.
    /// </summary>
    private bool IsLZip(string path)
    {
        using var fs = _fileSystem.File.OpenRead(path);
        Span<byte> magic = stackalloc byte[4];
        return fs.Read(magic) == 4
            && magic[0] == (byte)'L'
            && magic[1] == (byte)'Z'
            && magic[2] == (byte)'I'
            && magic[3] == (byte)'P';
    }

    /// <summary>
    /// Recursively collects non-directory entries and symbolic links, then sorts them the same way
    /// as CompressPackagePayload. Empty directories yield no entries.
    /// </summary>
    private List<IFileInfo> EnumerateMacEntries(string directory)
    {
        var result = new List<IFileInfo>();

        void Walk(string dir)
        {
            foreach (var entry in _fileSystem.Directory.EnumerateFileSystemEntries(dir))
            {
                var info = _fileSystem.FileInfo.New(entry);

                // A symbolic link, whether to a file or to a directory, is added as a single entry
                // and never descended into, so a linked directory is archived as a link rather
                // than as a copy.
                if (!string.IsNullOrEmpty(new FileInfo(entry).LinkTarget) || !string.IsNullOrEmpty(new DirectoryInfo(entry).LinkTarget))
                {
                    result.Add(info);
                    continue;
                }

                if (_fileSystem.Directory.Exists(entry))
                {
                    Walk(entry);
                }
                else
                {
                    result.Add(info);
                }
            }
        }

        Walk(directory);

        return result
            .OrderBy(fi => fi.Name.Equals("contents.json"))
            .ThenBy(fi => fi.FullName, Comparer)
            .ToList();
    }

    private void CompressAsZipMac(
        string directory,
        string zipFilePath,
        List<IFileInfo> files,
        IProgress<double>? progress,
        ref long processedSize,
        long totalSize,
        ref double lastReportedProgress)
    {
        using (var outputStream = _fileSystem.FileStream.New(zipFilePath, FileMode.Create, FileAccess.Write))
        using (var archive = new System.IO.Compression.ZipArchive(outputStream, System.IO.Compression.ZipArchiveMode.Create, leaveOpen: false))
        {
            foreach (var fileInfo in files)
            {
                var relativePath = _fileSystem.Path.GetRelativePath(directory, fileInfo.FullName).Replace('\\', '/');

                var entry = archive.CreateEntry(relativePath, System.IO.Compression.CompressionLevel.Optimal);
                // Zip external attributes hold the Unix mode in their upper 16 bits. When the mode
                // cannot be read, octal 644 (decimal 420, rw-r--r--) is used.
                entry.ExternalAttributes = GetUnixModeOr(fileInfo.FullName, octalFallback: "644") << 16;

                var dt = _fileSystem.File.GetLastWriteTime(fileInfo.FullName);
                // The DOS date field in zip entries can only hold years 1980 to 2107, so times
                // outside that range are replaced by 1 January 1980.
                entry.LastWriteTime = dt.Year >= 1980 && dt.Year <= 2107
                    ? (DateTimeOffset)dt
                    : new DateTimeOffset(new DateTime(1980, 1, 1, 0, 0, 0));

                // These using declarations end with each loop iteration, so the entry is closed
                // before the next CreateEntry, which a ZipArchive in create mode requires.
                using var fileStream = _fileSystem.FileStream.New(fileInfo.FullName, FileMode.Open, FileAccess.Read);
                using var entryStream = entry.Open();
                fileStream.CopyTo(entryStream);

                ReportProgress(progress, ref processedSize, totalSize, ref lastReportedProgress, fileInfo.Length);
            }
        }
    }

    private void CompressAsTarLzMac(
        string directory,
        string zipFilePath,
        List<IFileInfo> files,
        IProgress<double>? progress,
        ref long processedSize,
        long totalSize,
        ref double lastReportedProgress)
    {
        // Disposal runs in reverse order: tar writer, then lzipStream, then the file. leaveOpen
        // keeps lzipStream open while the tar writer flushes its end blocks, so those blocks are
        // compressed before the LZip stream is finished.
        using (var outputStream = _fileSystem.FileStream.New(zipFilePath, FileMode.Create, FileAccess.Write))
        using (var lzipStream = new LZipStream(outputStream, SharpCompress.Compressors.CompressionMode.Compress))
        using (var tarWriter = new System.Formats.Tar.TarWriter(lzipStream, TarEntryFormat.Pax, leaveOpen: true))
        {
            foreach (var fileInfo in files)
            {
                var fullPath = fileInfo.FullName;
                var relativePath = _fileSystem.Path.GetRelativePath(directory, fullPath).Replace('\\', '/');

                var symlinkTarget = GetSymlinkTarget(fullPath);
                // Truncates to whole seconds: 12:00:00.7 becomes 12:00:00.
                var modifiedTime = new DateTimeOffset(fileInfo.LastWriteTimeUtc.Ticks / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond, TimeSpan.Zero);
                // A link stores its target text unresolved and carries no data, so it adds 0 bytes
                // to progress.
                if (symlinkTarget != null)
                {
                    var entry = new PaxTarEntry(TarEntryType.SymbolicLink, relativePath)
                    {
                        LinkName = symlinkTarget,
                        ModificationTime = modifiedTime,
                    };
                    tarWriter.WriteEntry(entry);
                    ReportProgress(progress, ref processedSize, totalSize, ref lastReportedProgress, 0);
                }
                else
                {
                    var entry = new PaxTarEntry(TarEntryType.RegularFile, relativePath)
                    {
                        Mode = (UnixFileMode)GetUnixModeOr(fullPath, octalFallback: "644"),
                        ModificationTime = modifiedTime,
                    };

                    using (var fileStream = _fileSystem.FileStream.New(fullPath, FileMode.Open, FileAccess.Read))
                    {
                        // WriteEntry copies DataStream into the archive before the using block
                        // closes the file.
                        entry.DataStream = fileStream;
                        tarWriter.WriteEntry(entry);
                        ReportProgress(progress, ref processedSize, totalSize, ref lastReportedProgress, fileInfo.Length);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Extracts directories, symbolic links and file entries, and restores times and modes. Each
    /// entry's size is counted toward progress only after the entry has been written.
    /// </summary>
    private void UncompressTarLzMac(string zipFilePath, string directory, long totalSize, IProgress<double>? progress)
    {
        _fileSystem.Directory.CreateDirectory(directory);
        var canonicalDir = _fileSystem.Path.GetFullPath(directory);
        // The root with its symbolic links resolved. Link targets are compared against this form,
        // because ResolvePhysicalPath returns physical paths.
        var physicalRoot = ResolvePhysicalPath(canonicalDir);

        using (var archiveStream = _fileSystem.File.OpenRead(zipFilePath))
        using (var lzipStream = new LZipStream(archiveStream, SharpCompress.Compressors.CompressionMode.Decompress))
        using (var tarReader = new System.Formats.Tar.TarReader(lzipStream, leaveOpen: false))
        {
            var processedSize = 0L;
            var lastReportedProgress = 0.0;
            progress?.Report(0);

            System.Formats.Tar.TarEntry? entry;
            // With copyData false, each entry's data is read straight from the decompressed
            // stream, so it must be consumed before the next GetNextEntry call; the CopyTo below
            // does that.
            while ((entry = tarReader.GetNextEntry(copyData: false)) != null)
            {
                // Zip-slip gate: any extracted path (including symlink targets) must stay inside directory.
                var resolved = _fileSystem.Path.GetFullPath(_fileSystem.Path.Combine(directory, entry.Name));
                // The root itself is accepted, as well as anything beneath it.
                if (!resolved.StartsWith(canonicalDir + _fileSystem.Path.DirectorySeparatorChar, StringComparison.Ordinal)
                    && resolved != canonicalDir)
                {
                    throw new System.IO.IOException($"Refusing entry outside extraction root: {entry.Name}");
                }

                if (entry.EntryType == TarEntryType.Directory)
                {
                    _fileSystem.Directory.CreateDirectory(resolved);
                    continue;
                }

                if (entry.EntryType == TarEntryType.SymbolicLink)
                {
                    // The link target is resolved relative to the link's parent folder, following
                    // any links already extracted. This catches a chain of links that ends outside
                    // the physical root.
                    var linkTarget = ResolvePhysicalPath(_fileSystem.Path.Combine(_fileSystem.Path.GetDirectoryName(resolved)!, entry.LinkName));
                    if (!linkTarget.StartsWith(physicalRoot + _fileSystem.Path.DirectorySeparatorChar, StringComparison.Ordinal)
                        && linkTarget != physicalRoot)
                    {
                        throw new System.IO.IOException($"Refusing symlink escaping root: {entry.Name} -> {entry.LinkName}");
                    }

                    _fileSystem.Directory.CreateDirectory(_fileSystem.Path.GetDirectoryName(resolved)!);
                    // The link is created with the stored target text, so relative targets stay
                    // relative.
                    File.CreateSymbolicLink(resolved, entry.LinkName);
                    continue;
                }

                _fileSystem.Directory.CreateDirectory(_fileSystem.Path.GetDirectoryName(resolved)!);

                using (var outputStream = _fileSystem.FileStream.New(resolved, FileMode.Create, FileAccess.Write))
                {
                    entry.DataStream?.CopyTo(outputStream);
                }

                // Entries carrying a default time or a zero mode keep whatever the file system
                // assigned.
                if (entry.ModificationTime != default)
                {
                    TrySetLastWriteTimeUtc(_fileSystem, resolved, entry.ModificationTime.UtcDateTime);
                }

                if (entry.Mode != 0)
                {
                    TrySetUnixFileMode(resolved, entry.Mode);
                }

                // The entry size is added here, and ReportProgress receives 0 bytes. A zero
                // totalSize becomes 1 to keep the division finite.
                processedSize += entry.Length;
                ReportProgress(progress, ref processedSize, totalSize == 0 ? 1 : totalSize, ref lastReportedProgress, 0);
            }

            if (progress != null && lastReportedProgress < 100)
            {
                progress.Report(100);
            }
        }
    }

    private static void TrySetUnixFileMode(string path, UnixFileMode mode)
    {
        // SetUnixFileMode throws PathTooLongException when the resolved path exceeds PATH_MAX
        // (1024 on macOS). Workflows with deep node_modules nesting can land in this case; the
        // file is already correctly extracted, only its mode bits aren't restored. Swallow so we
        // don't fail the whole patching run on post-processing-step errors.
        try
        {
            File.SetUnixFileMode(path, mode);
        }
        catch (System.IO.IOException ex)
        {
            Trace.TraceWarning($"[PackageCompressionService] SetUnixFileMode({path}, {mode}) failed: {ex.Message}");
        }
        catch (UnauthorizedAccessException ex)
        {
            Trace.TraceWarning($"[PackageCompressionService] SetUnixFileMode({path}, {mode}) unauthorized: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns null when path is not a symbolic link.
    /// </summary>
    private static string? GetSymlinkTarget(string path)
    {
        var fileInfo = new FileInfo(path);
        return fileInfo.LinkTarget;
    }

    /// <summary>
    /// Resolves an absolute path component by component, following existing symbolic links.
    /// </summary>
    private string ResolvePhysicalPath(string path, HashSet<string>? active = null)
    {
        // active holds the links being expanded in the current recursion chain, and re-entering
        // one throws. Each link is removed once expanded, so reaching the same link by another
        // route is allowed. Example: if /a/l links to ../b, then /a/l/c resolves to /b/c.
        active ??= new HashSet<string>(StringComparer.Ordinal);
        var root = _fileSystem.Path.GetPathRoot(path)!;
        var current = root;
        foreach (var part in path.Substring(root.Length).Split(_fileSystem.Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            if (part == ".")
            {
                continue;
            }

            // ".." steps up from the already-resolved physical path, as the OS does after a link.
            // At the root it stays at the root.
            if (part == "..")
            {
                current = _fileSystem.Path.GetDirectoryName(current) ?? current;
                continue;
            }

            var next = _fileSystem.Path.Combine(current, part);
            var target = GetSymlinkTarget(next);
            // Components that are not links, including ones that do not exist yet, are appended as
            // written.
            if (string.IsNullOrEmpty(target))
            {
                current = next;
                continue;
            }

            if (!active.Add(next))
            {
                throw new System.IO.IOException($"Symbolic link loop at {next}");
            }

            // Path.Combine returns target unchanged when it is absolute; otherwise the target is
            // taken relative to the link's folder.
            current = ResolvePhysicalPath(_fileSystem.Path.Combine(current, target), active);
            active.Remove(next);
        }

        return current;
    }

    /// <summary>
    /// Returns the file's Unix mode bits, or the octal fallback when reading them fails with an I/O
    /// or access error.
    /// </summary>
    private static int GetUnixModeOr(string path, string octalFallback)
    {
        try
        {
            return (int)File.GetUnixFileMode(path);
        }
        catch (System.IO.IOException)
        {
            return Convert.ToInt32(octalFallback, 8);
        }
        catch (UnauthorizedAccessException)
        {
            return Convert.ToInt32(octalFallback, 8);
        }
    }

    /// <summary>
    /// Makes up to ten attempts, sleeping 20, 40 and so on up to 180 ms after each IOException, for
    /// at most 900 ms in total. The filter lets the tenth IOException propagate, and other
    /// exception types propagate at once.
    /// </summary>
    private static void TrySetLastWriteTimeUtc(IFileSystem fileSystem, string path, DateTime modifiedTime)
    {
        const int maxRetries = 10;

        for (var attempt = 0; attempt < maxRetries; attempt++)
        {
            try
            {
                fileSystem.File.SetLastWriteTimeUtc(path, modifiedTime);
                break;
            }
            catch (IOException) when (attempt < maxRetries - 1)
            {
                Thread.Sleep(20 * (attempt + 1));
            }
        }
    }
}
