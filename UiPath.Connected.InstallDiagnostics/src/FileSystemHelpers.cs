/*
 * Collects directory trees for the diagnostics output in three ways: it copies them with exclusion
 * lists, writes indented text listings of them, and packs them into zip archives. Every walk
 * checks each entry's attributes before acting on it. An entry that is a reparse point, or whose
 * attributes cannot be read, is never entered; a marker file or a log line stands in for it.
 * Copies and listings open each file once, read that handle's final path, and act only when it
 * lies inside an already-resolved boundary. Size, time and bytes are then read off that same
 * handle. An optional shared CopyBudget caps both the entries acted on and the bytes copied, and
 * each refusal is logged per destination directory.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace UiPath.Connected.InstallDiagnostics
{
    /// <summary>
    /// Copies, lists and archives directory trees for the collector without following links
    /// out of them and without reading anything that resolves outside the tree being collected.
    /// This class is Windows-only (P/Invoke into kernel32).
    /// </summary>
    public static class FileSystemHelpers
    {
        public static void AddDirectoryToZip(ZipArchive archive, string directoryPath, string entryName)
        {
            // Links are left out of the archive.
            var files = new List<string>();
            var directories = new List<string>();
            // All entries are gathered before any is written, so a listing error from
            // CollectZipEntries reaches the caller before the archive has been touched.
            CollectZipEntries(directoryPath, files, directories);

            foreach (var file in files)
            {
                var relativePath = GetRelativePath(directoryPath, file);
                // Zip entry names use forward slashes. Example: directoryPath C:\logs, entryName
                // app and file C:\logs\sub\a.txt give the entry app/sub/a.txt.
                var archiveEntryName = Path.Combine(entryName, relativePath).Replace('\\', '/');
                archive.CreateEntryFromFile(file, archiveEntryName);
            }

            foreach (var subdirectory in directories)
            {
                var relativePath = GetRelativePath(directoryPath, subdirectory);
                // The trailing slash makes this a folder entry, so an empty subdirectory still
                // appears in the archive.
                var archiveEntryName = Path.Combine(entryName, relativePath).Replace('\\', '/') + "/";
                archive.CreateEntry(archiveEntryName);
            }

            // An empty tree, or a root that CollectZipEntries refused, still yields one folder
            // entry for entryName.
            if (!files.Any() && !directories.Any())
            {
                archive.CreateEntry(entryName + "/");
            }
        }

        /// <summary>
        /// Depth-first walk: a directory's files are recorded before its subdirectories, and each
        /// subdirectory is recorded before its own contents. A root, file or subdirectory that
        /// IsUntraversable rejects is dropped together with everything under it. Because that check
        /// also fails on a path that no longer exists, an entry that vanished mid-walk is dropped
        /// too.
        /// </summary>
        private static void CollectZipEntries(string directoryPath, List<string> files, List<string> directories)
        {
            if (IsUntraversable(directoryPath, out _)) return;

            foreach (var file in Directory.GetFiles(directoryPath))
            {
                if (!IsUntraversable(file, out _)) files.Add(file);
            }

            foreach (var directory in Directory.GetDirectories(directoryPath))
            {
                if (IsUntraversable(directory, out _)) continue;
                directories.Add(directory);
                CollectZipEntries(directory, files, directories);
            }
        }

        /// <summary>
        /// A null or blank path counts as local. Any full path beginning with two backslashes
        /// counts as remote without a drive query; otherwise the drive type of its root decides.
        /// Example: \\server\share\x gives true, and C:\x gives true only when C: is a network
        /// drive.
        /// </summary>
        public static bool IsRemotePath(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path)) return false;
                var fullPath = Path.GetFullPath(path);
                if (fullPath.StartsWith(@"\\", StringComparison.Ordinal)) return true;

                var root = Path.GetPathRoot(fullPath);
                // A path with no root, or one whose root drive is not of type Network, counts as
                // local.
                return !string.IsNullOrEmpty(root) && new DriveInfo(root).DriveType == DriveType.Network;
            }
            catch (Exception)
            {
                // Undecidable is treated as remote: every caller skips on remote, so an
                // unreadable drive is skipped rather than queried.
                return true;
            }
        }

        /// <summary>
        /// Tries a case-insensitive prefix match first and falls back to Uri arithmetic only when
        /// that fails. Example: from C:\data or C:\data\ and to C:\data\logs\a.txt both give
        /// logs\a.txt.
        /// </summary>
        public static string GetRelativePath(string fromPath, string toPath)
        {
            // Normalising to exactly one trailing separator stops C:\data from matching
            // C:\database\x as a prefix.
            var fromWithSeparator = fromPath.TrimEnd(Path.DirectorySeparatorChar,
                                                     Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            fromPath = fromWithSeparator;

            if (toPath.StartsWith(fromPath, StringComparison.OrdinalIgnoreCase))
            {
                return toPath.Substring(fromPath.Length);
            }

            // Fallback for unusual paths.
            var fromUri = new Uri(fromPath);
            var toUri = new Uri(toPath);

            // Paths under different URI schemes have no relative form, so toPath comes back
            // unchanged.
            if (fromUri.Scheme != toUri.Scheme) return toPath;

            // MakeRelativeUri escapes characters such as spaces and uses forward slashes;
            // unescaping and swapping the separators turn the result back into a file-system path.
            return Uri.UnescapeDataString(fromUri.MakeRelativeUri(toUri).ToString())
                .Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Uses binary units and integer division, so values truncate rather than round. Examples:
        /// 1536 gives 1 KB, 1048575 gives 1023 KB and 5368709120 gives 5 GB. A negative count falls
        /// into the first branch and prints in bytes.
        /// </summary>
        public static string FormatFileSize(long bytes)
        {
            if (bytes < 1024) return $"{bytes} B";
            if (bytes < 1024 * 1024) return $"{bytes / 1024} KB";
            // 1024 * 1024 * 1024 still fits in an int, so none of these thresholds overflow before
            // the comparison with the long.
            if (bytes < 1024 * 1024 * 1024) return $"{bytes / (1024 * 1024)} MB";
            return $"{bytes / (1024 * 1024 * 1024)} GB";
        }

        /// <summary>
        /// Copies the files at this level first, then recurses into subdirectories, using the same
        /// boundary and budget at every depth. Each file and subdirectory takes one listing entry
        /// before it is acted on. When none is left, a refusal is logged and this level returns to
        /// its parent's loop. Files go only through TryCopyFileVerified, so their bytes come from a
        /// handle whose final path lies inside the boundary.
        /// </summary>
        public static void CopyDirectoryRecursively(
            string sourcePath,
            string destPath,
            string[] excludedFileNames = null,
            string resolvedBoundary = null,
            CopyBudget budget = null)
        {
            try
            {
                // The destination is created before any check, so even a refused source leaves a
                // directory to hold its marker.
                Directory.CreateDirectory(destPath);

                if (IsUntraversable(sourcePath, out var skipReason))
                {
                    WriteSkippedPathMarker(destPath, sourcePath, skipReason);
                    return;
                }

                // An empty boundary string is treated the same as none, and both refuse the whole
                // walk with a marker.
                var boundary = resolvedBoundary ?? string.Empty;
                if (boundary.Length == 0)
                {
                    // Refuse a walk that was never anchored at a checked top-level directory.
                    WriteSkippedPathMarker(destPath, sourcePath, "no trusted root was established for it");
                    return;
                }

                // The listing is materialised before any copying starts. One entry past the
                // remaining count is let through, so the entry check below records in
                // copy_refused.log that the budget ran out here.
                foreach (var file in TakeWithinBudget(NotExcluded(Directory.EnumerateFiles(sourcePath), excludedFileNames), budget))
                {
                    try
                    {
                        var fileName = Path.GetFileName(file);
                        if (budget != null && !budget.TryTakeListingEntry())
                        {
                            ReportRefusedCopy(destPath, EntryBudgetSpent, budget);
                            return;
                        }
                        // A refused copy leaves no file, only one line naming the reason in this
                        // destination's copy_refused.log.
                        if (!TryCopyFileVerified(file, Path.Combine(destPath, fileName), boundary, out var refusal, budget))
                        {
                            ReportRefusedCopy(destPath, refusal, budget);
                        }
                    }
                    catch (Exception)
                    {
                        // Skip this file and continue.
                    }
                }

                // The subdirectory listing is cut to the budget only after all files at this level
                // have drawn on it.
                foreach (var subDir in TakeWithinBudget(Directory.EnumerateDirectories(sourcePath), budget))
                {
                    try
                    {
                        if (budget != null && !budget.TryTakeListingEntry())
                        {
                            ReportRefusedCopy(destPath, EntryBudgetSpent, budget);
                            return;
                        }
                        var dirName = Path.GetFileName(subDir);
                        var destSubDir = Path.Combine(destPath, dirName);
                        // The boundary is passed on unchanged, so every depth is measured against
                        // the top-level root rather than its own directory.
                        CopyDirectoryRecursively(subDir, destSubDir, excludedFileNames, boundary, budget);
                    }
                    catch (Exception)
                    {
                        // Skip this subdirectory and continue.
                    }
                }
            }
            catch (Exception)
            {
                // Skip this directory and continue with others.
            }
        }

        /// <summary>
        /// A collected tree must not contain a path that escapes it or that cannot be
        /// read. Links are reparse points (symlinks, junctions, mount points).
        ///
        /// An unreadable path is treated exactly like a link.
        /// </summary>
        public static bool IsUntraversable(string path, out string reason)
        {
            try
            {
                if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
                {
                    reason = "reparse point";
                    return true;
                }
                reason = null;
                return false;
            }
            catch (Exception error)
            {
                // Any failure yields true, a missing path included, so callers never walk into
                // something they could not inspect; the exception type becomes the reason.
                reason = $"attributes unreadable - {error.GetType().Name}";
                return true;
            }
        }

        /// <summary>
        /// Whether <paramref name="path"/> or any component between <paramref name="boundaryRoot"/>
        /// and it is a reparse point or cannot be read. The walk starts at the boundary and stops
        /// at the first component that does not exist.
        /// </summary>
        public static bool IsUnsafeToCollect(string path, string boundaryRoot, out string reason)
            => IsUnsafeToCollect(path, boundaryRoot, File.GetAttributes, out reason);

        /// <summary>
        /// Takes the attribute reader as a parameter so a test can stand in for the file system.
        /// </summary>
        internal static bool IsUnsafeToCollect(
            string path,
            string boundaryRoot,
            Func<string, FileAttributes> attributeReader,
            out string reason)
        {
            try
            {
                // The boundary is compared without a trailing separator, matching how
                // PathComponentsToCheck trims each component.
                var boundary = Path.GetFullPath(boundaryRoot)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

                foreach (var component in PathComponentsToCheck(Path.GetFullPath(path), boundary))
                {
                    switch (ProbeComponent(component, attributeReader, out var failure))
                    {
                        // A missing component ends the walk with false, since nothing below it can
                        // exist to be probed.
                        case ComponentState.Missing:
                            reason = null;
                            return false;
                        case ComponentState.Unsafe:
                            reason = $"{component} is not safe to collect: {failure}";
                            return true;
                    }
                }

                reason = null;
                return false;
            }
            catch (Exception error)
            {
                // Undecidable is never equated with safe: an unverifiable component wins.
                reason = $"{path} could not be validated: {error.GetType().Name}: {error.Message}";
                // A null or malformed path or boundary makes GetFullPath throw, and that lands
                // here as unsafe.
                return true;
            }
        }

        /// <summary>
        /// Whether <paramref name="path"/> itself is neither a link nor unreadable. A path
        /// that does not exist counts as safe to probe.
        /// </summary>
        public static bool IsSafeToProbe(string path)
            => ProbeComponent(path, File.GetAttributes, out _) != ComponentState.Unsafe;

        /// <summary>
        /// Gives the three-way answer used by both the component walk and IsSafeToProbe. Only the
        /// two not-found exception types give Missing. A reparse point, or any other failure such
        /// as access being denied, gives Unsafe; everything else is Safe.
        /// </summary>
        private static ComponentState ProbeComponent(
            string component,
            Func<string, FileAttributes> attributeReader,
            out string reason)
        {
            try
            {
                if ((attributeReader(component) & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
                {
                    reason = "reparse point";
                    return ComponentState.Unsafe;
                }
                reason = null;
                return ComponentState.Safe;
            }
            catch (Exception absent) when (absent is FileNotFoundException or DirectoryNotFoundException)
            {
                reason = null;
                return ComponentState.Missing;
            }
            catch (Exception error)
            {
                reason = $"attributes unreadable - {error.GetType().Name}";
                return ComponentState.Unsafe;
            }
        }

        /// <summary>
        /// Components from the trust boundary down to <paramref name="target"/>, in the
        /// order a reader would reach them. Without a matching boundary the walk starts at
        /// the root of <paramref name="target"/>.
        /// </summary>
        private static IEnumerable<string> PathComponentsToCheck(string target, string boundary)
        {
            // Climbs from target with GetDirectoryName, which returns null at a root, so the chain
            // ends at the root when the boundary is never met. The matching boundary component is
            // itself included and probed. The match ignores case and trailing separators, so C:\A\
            // matches a boundary of C:\a.
            var chain = new List<string>();
            for (var current = target;
                 !string.IsNullOrEmpty(current);
                 current = Path.GetDirectoryName(current))
            {
                chain.Add(current);

                if (string.Equals(
                    current.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                    boundary,
                    StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }
            }

            // Reversed so the outermost component is probed first.
            chain.Reverse();
            return chain;
        }

        /// <summary>
        /// Whether <paramref name="path"/>, after the OS has resolved every link in it,
        /// still lies inside <paramref name="resolvedBoundary"/>.
        /// </summary>
        private static bool IsInsideBoundary(string path, string resolvedBoundary)
        {
            // Unresolvable means untrusted - never fall back to the unresolved name.
            var resolved = TryResolveFinalPath(path);
            // Both sides are final paths read off handles, so the path is judged by where its
            // handle really leads, not by its name.
            return resolved != null && IsInsideResolved(resolved, resolvedBoundary);
        }

        private static IEnumerable<string> NotExcluded(IEnumerable<string> files, string[] excludedFileNames)
        {
            // With no exclusions the sequence is returned untouched. Otherwise the bare file name
            // is matched case-insensitively and lazily, when TakeWithinBudget enumerates it;
            // data.db thus excludes Data.DB in any directory.
            if (excludedFileNames == null || excludedFileNames.Length == 0) return files;
            return files.Where(file => !IsExcluded(Path.GetFileName(file), excludedFileNames));
        }

        /// <summary>
        /// The entries of a directory listing that the remaining budget still allows us to
        /// act on - each one plus the first over the limit, so someone reading a
        /// truncated tree can tell "this is all of it" from "this is as much of it as we
        /// were willing to do".
        /// </summary>
        internal static List<string> TakeWithinBudget(IEnumerable<string> entries, CopyBudget budget)
        {
            // Without a budget the whole listing is taken.
            if (budget == null) return entries.ToList();

            var remaining = budget.RemainingEntries;
            if (remaining <= 0) return new List<string>();
            // Example: with 3 entries remaining, at most 4 are taken, and the fourth one's failed
            // entry check records the truncation. int.MaxValue is used as is, because adding one
            // would overflow to a negative count, and Take returns nothing for that.
            return entries.Take(remaining == int.MaxValue ? remaining : remaining + 1).ToList();
        }

        /// <summary>
        /// A null list excludes nothing, and names are compared case-insensitively.
        /// </summary>
        private static bool IsExcluded(string fileName, string[] excludedFileNames)
            => excludedFileNames != null
               && excludedFileNames.Contains(fileName, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Leaves a fact for anyone reading the collected tree in place of content the
        /// collector deliberately did not produce.
        /// </summary>
        private static void WriteSkippedPathMarker(string destPath, string sourcePath, string reason)
        {
            try
            {
                // Creates the destination again so the marker can be written whether or not the
                // caller's own CreateDirectory ran.
                Directory.CreateDirectory(destPath);
                // WriteAllText replaces an earlier marker, so a directory holds at most one,
                // carrying the latest reason and local time.
                File.WriteAllText(
                    Path.Combine(destPath, SkippedPathFileName),
                    $"Not traversed ({reason}): {sourcePath}\nGenerated on: {DateTime.Now}");
            }
            catch (Exception)
            {
                // A marker that cannot be written is not worth failing the collection for.
            }
        }

        /// <summary>Marker left in place of a path that was not traversed.</summary>
        public const string SkippedPathFileName = "path_not_traversed.txt";

        /// <summary>Per-directory record of entries refused mid-copy (identity mismatch /
        /// budget), so the exported tree carries a named reason per directory.</summary>
        public const string RefusedCopiesFileName = "copy_refused.log";

        /// <summary>
        /// Arguments OpenForRead hands to CreateFileW, named for the access, sharing, disposition
        /// and flag they select. VolumeNameDos asks GetFinalPathNameByHandleW for the drive-letter
        /// form of the final path.
        /// </summary>
        private const uint GenericRead = 0x80000000;
        private const uint FileShareAll = 0x00000007;
        private const uint OpenExisting = 3;
        private const uint FileFlagBackupSemantics = 0x02000000;
        private const uint VolumeNameDos = 0x0;
        /// <summary>
        /// Capacity in characters of the final-path buffer; ReadFinalPath rejects any answer that
        /// reaches it.
        /// </summary>
        private const int FinalPathBufferLength = 32768;
        private const string ExtendedPathPrefix = @"\\?\";
        /// <summary>
        /// Shared reason text for every refusal caused by the entry budget in both copy walks.
        /// </summary>
        private const string EntryBudgetSpent = "the collection entry budget is spent";

        /// <summary>Opens an item the way the system resolves it - links traversed, folders reachable.</summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFileW(
            string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes,
            uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        /// <summary>Timestamp read off the same handle whose bytes are being verified.</summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileTime(
            SafeFileHandle hFile, IntPtr creationTime, IntPtr lastAccessTime, out long lastWriteTime);

        /// <summary>Size read off the same handle, so a listing never stats a path and then opens a replacement.</summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileSizeEx(SafeFileHandle hFile, out long fileSize);

        /// <summary>
        /// Returns the number of characters it wrote, or zero on failure; a value at or above the
        /// capacity passed in means the path did not fit.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetFinalPathNameByHandleW(
            SafeFileHandle hFile, StringBuilder lpszFilePath, uint cchFilePath, uint dwFlags);

        /// <summary>
        /// The path that really names <paramref name="path"/> once every link has been
        /// resolved, or <c>null</c> if it cannot be opened at all.
        ///
        /// Backup semantics are what make a *directory* openable as a file handle here.
        /// </summary>
        public static string TryResolveFinalPath(string path)
        {
            try
            {
                // The handle is closed on every way out, including when ReadFinalPath returns
                // null.
                using var handle = OpenForRead(path);
                return handle.IsInvalid ? null : ReadFinalPath(handle);
            }
            catch (Exception)
            {
                // Any exception comes back as null, which every caller treats as untrusted.
                return null;
            }
        }

        /// <summary>
        /// Whether a path resolved to <paramref name="resolvedPath"/> lies under an
        /// already-resolved <paramref name="resolvedBoundary"/>.
        ///
        /// Boundary-aware, so <c>C:\work</c> does not also trust <c>C:\work_extra</c>.
        /// </summary>
        public static bool IsInsideResolved(string resolvedPath, string resolvedBoundary)
        {
            // Example: boundary C:\work\ trims to C:\work. C:\work and C:\work\ match by equality,
            // and C:\Work\logs\a.txt matches by prefix since case is ignored. C:\work_extra\a.txt
            // fails both tests.
            var boundary = resolvedBoundary.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return string.Equals(
                       resolvedPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                       boundary,
                       StringComparison.OrdinalIgnoreCase)
                || resolvedPath.StartsWith(
                       boundary + Path.DirectorySeparatorChar,
                       StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Copies <paramref name="sourceFile"/> to <paramref name="destFile"/>, but only if
        /// the handle the bytes are read from really names something inside
        /// <paramref name="resolvedBoundary"/>, and only as many bytes as the caller's
        /// collection budget still allows. The read is incremental and bounded, so a file
        /// swapped for a larger one after the check is still refused. Refused files leave
        /// nothing on disk.
        /// </summary>
        public static bool TryCopyFileVerified(
            string sourceFile,
            string destFile,
            string resolvedBoundary,
            out string reason,
            CopyBudget budget = null)
        {
            // Declared outside the try so the finally can close the handle whenever it has not yet
            // passed to a FileStream, including when that constructor throws.
            SafeFileHandle handle = null;
            try
            {
                // An exhausted budget is refused before the file is so much as opened.
                if (budget != null && budget.IsExhausted)
                {
                    reason = $"{sourceFile} was not copied: the {budget.MaxTotalBytes} byte collection budget is spent";
                    return false;
                }

                handle = OpenForRead(sourceFile);
                // A failed verification keeps the reason TryVerifyHandle set and never creates a
                // destination file.
                if (!TryVerifyHandle(handle, sourceFile, resolvedBoundary, out _, out reason)) return false;

                // The most this one file may take of what is left; unbounded without a budget.
                var maxBytes = budget?.AllowanceForNextFile ?? long.MaxValue;

                // Read off the verified handle, not off the path a second time.
                var lastWrite = TryReadLastWriteTime(handle);

                // The write time has already been read off the handle before the stream starts
                // consuming it. written is set only by TryCopyBounded, so the budget is later
                // charged the exact bytes copied, not the allowance.
                long written;
                using (var source = new FileStream(handle, FileAccess.Read))
                {
                    handle = null; // ownership of the handle transferred to the stream
                    // FileMode.Create truncates any existing file of that name. FileShare.None
                    // keeps the file exclusive until it is closed, which is why
                    // TryDeleteAfterFailedCopy closes it before deleting.
                    using (var destination = new FileStream(destFile, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        // Example: with an allowance of 100000 bytes, the first 64 KiB read is
                        // written. The second read would make 131072, so the copy stops, and the
                        // 65536-byte partial file is deleted.
                        if (!TryCopyBounded(source, destination, maxBytes, out written))
                        {
                            reason = $"{sourceFile} is over the {maxBytes} byte allowance left for a single file";
                            TryDeleteAfterFailedCopy(destination, destFile);
                            return false;
                        }
                    }
                }
                // Only a completed copy is charged; refusals and exceptions charge the budget
                // nothing.
                budget?.Consume(written);

                // Applied after the destination stream has been closed, so no later write to it
                // moves the time again.
                TryPreserveLastWriteTime(lastWrite, destFile);

                reason = null;
                return true;
            }
            catch (Exception error)
            {
                // Exceptions become a type-and-message reason; the finally still closes any handle
                // that no stream owns yet.
                reason = $"{error.GetType().Name}: {error.Message}";
                return false;
            }
            finally
            {
                handle?.Dispose();
            }
        }

        /// <summary>
        /// Reads the complete contents of <paramref name="sourceFile"/> only when the bytes read
        /// from the verified handle stay within <paramref name="maxBytes"/>.
        /// </summary>
        public static bool TryReadFileVerified(
            string sourceFile,
            string resolvedBoundary,
            long maxBytes,
            out string content,
            out string reason)
        {
            SafeFileHandle handle = null;
            content = null;
            try
            {
                handle = OpenForRead(sourceFile);
                if (!TryVerifyHandle(handle, sourceFile, resolvedBoundary, out _, out reason)) return false;

                FileStream source;
                using (source = new FileStream(handle, FileAccess.Read))
                {
                    // Cleared right after the stream takes the handle, so the finally closes it
                    // only when the FileStream constructor failed.
                    handle = null;
                    // A file of exactly maxBytes is accepted; one byte more is refused, and
                    // content stays null.
                    if (!TryReadBounded(source, maxBytes, out var bytes))
                    {
                        reason = $"{sourceFile} is over the {maxBytes} byte limit for this file";
                        return false;
                    }
                    using var memory = new MemoryStream(bytes, writable: false);
                    // UTF-8 is the default, but a byte order mark in the data selects its own
                    // encoding; an empty file reads as an empty string.
                    using var reader = new StreamReader(memory, Encoding.UTF8, true);
                    content = reader.ReadToEnd();
                }

                reason = null;
                return true;
            }
            catch (Exception error)
            {
                reason = $"{error.GetType().Name}: {error.Message}";
                return false;
            }
            finally
            {
                handle?.Dispose();
            }
        }

        /// <summary>
        /// Does <paramref name="handle"/> name an object inside
        /// <paramref name="resolvedBoundary"/>? <paramref name="resolved"/> comes back whenever
        /// the handle's final path could be read, so a reason can say <i>where</i> a path that
        /// is not being copied really points.
        /// </summary>
        private static bool TryVerifyHandle(
            SafeFileHandle handle, string sourceFile, string resolvedBoundary, out string resolved, out string reason)
        {
            resolved = null;
            if (handle.IsInvalid)
            {
                // CreateFileW is declared with SetLastError, so this reports the error code the
                // failed open left behind.
                reason = $"{sourceFile} could not be opened (Win32 error {Marshal.GetLastWin32Error()})";
                return false;
            }

            resolved = ReadFinalPath(handle);
            if (resolved == null)
            {
                // Unverifiable is never proven.
                reason = $"the real location of {sourceFile} could not be resolved";
                return false;
            }
            if (!IsInsideResolved(resolved, resolvedBoundary))
            {
                // The reason names both the requested name and where its handle really leads.
                reason = $"{sourceFile} really is {resolved}, outside {resolvedBoundary}";
                return false;
            }

            reason = null;
            return true;
        }

        /// <summary>
        /// Copies at most <paramref name="maxBytes"/> from <paramref name="source"/> through a
        /// fixed 64 KiB buffer, and stops with <c>false</c> as soon as more would be needed.
        /// </summary>
        internal static bool TryCopyBounded(Stream source, Stream destination, long maxBytes, out long written)
        {
            var buffer = new byte[64 * 1024];
            written = 0;
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                // The limit is checked before writing, so bytes that would cross it are never
                // written. A zero-length source copies nothing and succeeds with written 0, and a
                // maxBytes of 0 therefore admits only empty files.
                if (written + read > maxBytes) return false;
                destination.Write(buffer, 0, read);
                written += read;
            }
            return true;
        }

        /// <summary>
        /// Best-effort removal of a copy refused mid-stream. Runs on a failure that is
        /// already being reported, and must not turn that into a second one - hence the
        /// swallow.
        /// </summary>
        private static void TryDeleteAfterFailedCopy(Stream destination, string destFile)
        {
            try
            {
                // The stream is closed first because it was opened without sharing, and an open
                // file of that kind cannot be deleted. The caller's later Dispose on the same
                // stream does nothing further.
                destination.Dispose();
                File.Delete(destFile);
            }
            catch (Exception)
            {
                // Already the reported failure; nothing more to do with it.
            }
        }

        /// <summary>
        /// Reads <paramref name="source"/> fully - unless it holds more than
        /// <paramref name="maxBytes"/>, in which case nothing more is read and the stream is
        /// left for the caller to dispose.
        /// </summary>
        internal static bool TryReadBounded(Stream source, long maxBytes, out byte[] bytes)
        {
            using var memory = new MemoryStream();
            var buffer = new byte[64 * 1024];
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                // memory.Length counts the bytes kept so far. Example with maxBytes 100000: 65536
                // bytes are kept, and the next 65536 would make 131072, so false comes back with
                // bytes null and the rest of the stream unread.
                if (memory.Length + read > maxBytes) { bytes = null; return false; }
                memory.Write(buffer, 0, read);
            }
            bytes = memory.ToArray();
            return true;
        }

        /// <summary>
        /// Failure comes back as an invalid handle rather than an exception, so each caller checks
        /// IsInvalid first. Every caller either disposes the handle or hands it to a FileStream.
        /// </summary>
        private static SafeFileHandle OpenForRead(string path)
            => CreateFileW(
                path,
                GenericRead,
                FileShareAll,
                IntPtr.Zero,
                OpenExisting,
                FileFlagBackupSemantics,
                IntPtr.Zero);

        /// <summary>
        /// Size and last-write time, both read off the handle <paramref name="path"/> resolves
        /// to - and only when that handle names something inside
        /// <paramref name="resolvedBoundary"/>.
        /// </summary>
        /// <remarks>
        /// A timestamp the filesystem will not report makes the whole description fail,
        /// rather than showing an epoch value as if it were known.
        /// </remarks>
        internal static bool TryDescribeVerified(
            string path, string resolvedBoundary, out long size, out DateTime lastWrite)
        {
            // Outputs are reset first, so a false return never carries partial values.
            size = 0;
            lastWrite = default;

            using var handle = OpenForRead(path);
            if (handle.IsInvalid) return false;

            var resolved = ReadFinalPath(handle);
            if (resolved == null || !IsInsideResolved(resolved, resolvedBoundary)) return false;

            // The size is read off the same handle whose final path was just checked, so both
            // describe one object.
            if (!GetFileSizeEx(handle, out size)) return false;

            var readTime = TryReadLastWriteTime(handle);
            if (readTime is not { } when) return false;

            lastWrite = when;
            return true;
        }

        /// <summary>
        /// Last-write time read off an already-open handle, or <c>null</c> if the OS will
        /// not report it.
        /// </summary>
        /// <remarks>
        /// Shared by <see cref="TryCopyFileVerified"/> and <see cref="TryDescribeVerified"/>,
        /// so both read the clock off the handle they have already verified.
        /// </remarks>
        private static DateTime? TryReadLastWriteTime(SafeFileHandle handle)
        {
            try
            {
                // A clock the filesystem will not report is absent, not zero: zero *is* a
                // real time - the 1601 epoch - and a listing cannot be allowed to mistake
                // one for the other.
                if (!GetFileTime(handle, IntPtr.Zero, IntPtr.Zero, out var writeTime))
                {
                    return null;
                }
                // writeTime counts 100-nanosecond intervals since 1601 UTC. FromFileTimeUtc throws
                // on a value outside DateTime's range, and the catch turns that into null.
                return DateTime.FromFileTimeUtc(writeTime);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Carries the source's LastWriteTime over to the copy - best-effort, never fatal to
        /// the already-verified copy.
        /// </summary>
        private static void TryPreserveLastWriteTime(DateTime? lastWrite, string destFile)
        {
            // Without a readable source time, the copy keeps the time its own write gave it.
            if (lastWrite == null) return;
            try
            {
                File.SetLastWriteTimeUtc(destFile, lastWrite.Value);
            }
            catch (Exception)
            {
                // Not material for an already-verified copy.
            }
        }

        /// <summary>
        /// The final path of an open handle without its <c>\\?\</c> prefix, or <c>null</c>
        /// if the OS cannot tell us.
        /// </summary>
        private static string ReadFinalPath(SafeFileHandle handle)
        {
            var buffer = new StringBuilder(FinalPathBufferLength);
            var length = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Capacity, VolumeNameDos);

            // Zero is failure; at or over capacity is a *truncated* answer, which is worse
            // than none because it would still start with the boundary.
            if (length == 0 || length >= (uint)buffer.Capacity) return null;

            // The \\?\ prefix is removed so results compare directly with drive-letter paths and
            // with boundaries made by the same function, as IsInsideResolved expects.
            var resolved = buffer.ToString();
            return resolved.StartsWith(ExtendedPathPrefix, StringComparison.Ordinal)
                ? resolved.Substring(ExtendedPathPrefix.Length)
                : resolved;
        }

        /// <summary>
        /// Leaves a fact in the collected tree for an entry that was refused mid-copy
        /// (identity mismatch / budget). Bounded by the caller's copy budget so it cannot flood.
        /// </summary>
        private static void ReportRefusedCopy(string destPath, string reason, CopyBudget budget)
        {
            // With a budget, each line first takes a refusal slot; once none is left, further
            // refusals are dropped without a trace.
            if (budget != null && !budget.TryTakeRefusalLine())
            {
                return;
            }
            try
            {
                Directory.CreateDirectory(destPath);
                // Appended, not overwritten, so every refusal in one destination directory is
                // kept, each stamped with local time.
                File.AppendAllText(
                    Path.Combine(destPath, RefusedCopiesFileName),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} refused: {reason}\n");
            }
            catch (Exception) { /* a marker that cannot be written is not worth failing the run */ }
        }

        /// <summary>
        /// Writes the contents of a directory into an already-open log stream,
        /// checking every item against a budget and a resolved boundary.
        /// </summary>
        public static bool WriteDirectoryContents(
            StreamWriter writer, string directoryPath, int indentLevel, CopyBudget budget,
            string resolvedBoundary)
        {
            // Returns false only when the entry budget is spent, here or in any nested call, and
            // every caller stops at once. Directory and file errors are written into the log and
            // still return true.
            if (budget != null && budget.RemainingEntries <= 0) return false;

            try
            {
                // Two spaces per level, so level 2 indents by four.
                var indent = new string(' ', indentLevel * 2);

                // The directory itself could be a link away from the original target.
                if (IsUntraversable(directoryPath, out var untraversable))
                {
                    writer.WriteLine($"{indent}[LINK] {directoryPath} - not traversed ({untraversable})");
                    return true;
                }

                // Subdirectories first, then files - the order a tree is usually read in.
                foreach (var subDir in TakeWithinBudget(Directory.EnumerateDirectories(directoryPath), budget).OrderBy(d => d))
                {
                    // The budget truncation happens before sorting, so which subdirectories
                    // survive a tight budget follows enumeration order; only the survivors are
                    // sorted, by full path.
                    var dirName = Path.GetFileName(subDir);
                    if (budget != null && !budget.TryTakeListingEntry()) return false;

                    // A reparse point that is the subdirectory itself is never descended into.
                    if (IsUntraversable(subDir, out var subUntraversable))
                    {
                        writer.WriteLine($"{indent}[LINK] {dirName} - not traversed ({subUntraversable})");
                    }
                    else if (!IsInsideBoundary(subDir, resolvedBoundary))
                    {
                        // Reached when the subdirectory's handle resolves outside the boundary or
                        // cannot be resolved at all; it is named here but never entered.
                        writer.WriteLine($"{indent}[SKIP] {dirName} - outside the collected tree");
                    }
                    else
                    {
                        // The two spaces after [DIR] line the names up with the six-character
                        // [LINK], [SKIP] and [FILE] tags.
                        writer.WriteLine($"{indent}[DIR]  {dirName}");
                        // A spent budget in a nested call stops every level above it.
                        if (!WriteDirectoryContents(writer, subDir, indentLevel + 1, budget, resolvedBoundary)) return false;
                    }
                }

                // Files are listed after all subdirectories, truncated before sorting in the same
                // way, and drawn from whatever budget the subtrees left.
                foreach (var file in TakeWithinBudget(Directory.EnumerateFiles(directoryPath), budget).OrderBy(f => f))
                {
                    if (budget != null && !budget.TryTakeListingEntry()) return false;

                    try
                    {
                        if (IsUntraversable(file, out var fileReason))
                        {
                            writer.WriteLine($"{indent}[LINK] {Path.GetFileName(file)} - not inspected ({fileReason})");
                            continue;
                        }

                        // Size and timestamp both come off one handle, and only once that
                        // handle has proven it names something inside the tree being reported
                        // on - stat-ing the name too is the window a concurrent swap of that
                        // name could land in, and describing a file outside the tree is the
                        // same leak this listing exists to prevent.
                        var fileName = Path.GetFileName(file);
                        if (!TryDescribeVerified(file, resolvedBoundary, out var size, out var lastModified))
                        {
                            writer.WriteLine($"{indent}[SKIP] {fileName} - not described (outside the collected tree, or unreadable)");
                            continue;
                        }

                        // Times stay in UTC until written, then are shown in local time.
                        writer.WriteLine($"{indent}[FILE] {fileName} ({FormatFileSize(size)}) - Modified: {lastModified.ToLocalTime():yyyy-MM-dd HH:mm:ss}");
                    }
                    catch (Exception ex)
                    {
                        // A failure on one file is logged on its own line, and the listing goes on
                        // with the next file.
                        writer.WriteLine($"{indent}[FILE] {Path.GetFileName(file)} - Error: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                // The indent is rebuilt because the one inside the try is out of scope here; a
                // failure listing this directory is logged at its level and still returns true.
                var indent = new string(' ', indentLevel * 2);
                writer.WriteLine($"{indent}Error accessing directory: {ex.Message}");
            }

            return true;
        }

        /// <summary>
        /// Applies the same guards and budget rules as CopyDirectoryRecursively, but handles
        /// subdirectories before files. A subdirectory whose bare name is in excludedFolders
        /// (case-insensitive) is not copied; only a files.log listing of it is written in its
        /// place. excludedFolders must not be null: Contains would throw, and the outer catch would
        /// abandon the rest of this directory.
        /// </summary>
        public static void CopyUiPathFolderWithExclusions(
            string sourcePath,
            string destPath,
            string[] excludedFolders,
            string[] excludedFileNames = null,
            string resolvedBoundary = null,
            CopyBudget budget = null)
        {
            try
            {
                Directory.CreateDirectory(destPath);

                if (IsUntraversable(sourcePath, out var skipReason))
                {
                    WriteSkippedPathMarker(destPath, sourcePath, skipReason);
                    return;
                }

                var boundary = resolvedBoundary ?? string.Empty;
                if (boundary.Length == 0)
                {
                    WriteSkippedPathMarker(destPath, sourcePath, "no trusted root was established for it");
                    return;
                }

                foreach (var directory in TakeWithinBudget(Directory.EnumerateDirectories(sourcePath), budget))
                {
                    if (budget != null && !budget.TryTakeListingEntry())
                    {
                        ReportRefusedCopy(destPath, EntryBudgetSpent, budget);
                        return;
                    }

                    var dirName = Path.GetFileName(directory);
                    var destDirectory = Path.Combine(destPath, dirName);

                    if (excludedFolders.Contains(dirName, StringComparer.OrdinalIgnoreCase))
                    {
                        Directory.CreateDirectory(destDirectory);
                        // The listing uses this call's boundary and the same budget, so listing an
                        // excluded folder spends entries that copying would otherwise have had.
                        CreateFilesLog(Path.Combine(destDirectory, "files.log"), directory, budget, boundary);
                    }
                    else
                    {
                        CopyDirectoryRecursively(directory, destDirectory, excludedFileNames, boundary, budget);
                    }
                }

                // Top-level files come only after all subdirectory work, so a large subtree can
                // spend the budget before any of them is reached.
                foreach (var file in TakeWithinBudget(NotExcluded(Directory.EnumerateFiles(sourcePath), excludedFileNames), budget))
                {
                    try
                    {
                        if (budget != null && !budget.TryTakeListingEntry())
                        {
                            ReportRefusedCopy(destPath, EntryBudgetSpent, budget);
                            return;
                        }

                        if (!TryCopyFileVerified(file, Path.Combine(destPath, Path.GetFileName(file)), boundary, out var refusal, budget))
                        {
                            ReportRefusedCopy(destPath, refusal, budget);
                        }
                    }
                    catch (Exception)
                    {
                        // Skip this file and continue.
                    }
                }
            }
            catch (Exception)
            {
                // Skip this directory and continue with others.
            }
        }

        /// <summary>
        /// Writes a header, then either the reason the target was not listed or the indented
        /// listing from WriteDirectoryContents. An existing log at the same path is replaced. Any
        /// failure, from creating the directory to writing, is swallowed.
        /// </summary>
        public static void CreateFilesLog(
            string logFilePath, string targetDirectory, CopyBudget budget = null, string resolvedBoundary = null)
        {
            try
            {
                var logDirectory = Path.GetDirectoryName(logFilePath);
                if (!string.IsNullOrEmpty(logDirectory))
                {
                    Directory.CreateDirectory(logDirectory);
                }

                using (var writer = new StreamWriter(logFilePath))
                {
                    writer.WriteLine($"Directory Contents - Generated on {DateTime.Now}");
                    writer.WriteLine($"Target Directory: {targetDirectory}");
                    writer.WriteLine(new string('=', 80));

                    // The target itself first: a link used as a traversal target must name
                    // the thing it was pointed at as such, not describe what it happens to
                    // resolve to.
                    if (!IsSafeToProbe(targetDirectory))
                    {
                        // A target that does not exist passes IsSafeToProbe and is reported by the
                        // does-not-exist branch instead.
                        writer.WriteLine($"Not listed: {targetDirectory} is a link, or its attributes cannot be read");
                    }
                    else if (Directory.Exists(targetDirectory))
                    {
                        // Without a caller's boundary, the target's own final path becomes the
                        // boundary, so only what lies under its real location is listed. An
                        // unresolvable target gives an empty boundary and no listing.
                        var boundary = resolvedBoundary ?? TryResolveFinalPath(targetDirectory) ?? string.Empty;
                        if (boundary.Length == 0)
                        {
                            writer.WriteLine($"Not listed: no trusted root was established for {targetDirectory}");
                        }
                        else if (!WriteDirectoryContents(writer, targetDirectory, 0, budget, boundary))
                        {
                            // Written once at the end, because WriteDirectoryContents stops every
                            // level at the first spent-budget check.
                            writer.WriteLine($"Listing truncated: the collection entry budget is spent");
                        }
                    }
                    else
                    {
                        writer.WriteLine($"Directory does not exist: {targetDirectory}");
                    }
                }
            }
            catch (Exception)
            {
                // Skip - don't fail the operation if we can't create the files log.
            }
        }

        /// <summary>
        /// Copies only the named subfolders of sourcePath, each through the exclusion-aware copy
        /// with the same excluded names, boundary and budget. A link, unreadable or missing source,
        /// or a subfolder of that kind, leaves a marker file in the destination instead of content.
        /// resolvedBoundary is passed through as given; when it is null, the nested copy refuses
        /// each subfolder with a no-trusted-root marker.
        /// </summary>
        public static void CopySpecificSubFolders(
            string sourcePath,
            string destPath,
            string[] subFolderNames,
            string[] excludedSubsubFolders,
            string[] excludedFileNames = null,
            string resolvedBoundary = null,
            CopyBudget budget = null)
        {
            try
            {
                // A link or an unreadable path may name a completely different directory
                // than this caller meant, so it must not be walked into.
                if (!IsSafeToProbe(sourcePath))
                {
                    Directory.CreateDirectory(destPath);
                    WriteSkippedPathMarker(destPath, sourcePath, "it is a link, or its attributes cannot be read");
                    return;
                }

                // IsSafeToProbe lets a missing path through, so existence is checked separately
                // and recorded as source_not_found.txt.
                if (!Directory.Exists(sourcePath))
                {
                    Directory.CreateDirectory(destPath);
                    File.WriteAllText(
                        Path.Combine(destPath, "source_not_found.txt"),
                        $"Source directory does not exist: {sourcePath}\nGenerated on: {DateTime.Now}"
                    );
                    return;
                }

                foreach (var subFolderName in subFolderNames)
                {
                    // Each subfolder is probed on its own, since a safe source says nothing about
                    // the entries beneath it.
                    var sourceSubFolder = Path.Combine(sourcePath, subFolderName);
                    var destSubFolder = Path.Combine(destPath, subFolderName);

                    if (!IsSafeToProbe(sourceSubFolder))
                    {
                        Directory.CreateDirectory(destSubFolder);
                        WriteSkippedPathMarker(destSubFolder, sourceSubFolder, "it is a link, or its attributes cannot be read");
                        continue;
                    }

                    if (Directory.Exists(sourceSubFolder))
                    {
                        CopyUiPathFolderWithExclusions(
                            sourceSubFolder, destSubFolder, excludedSubsubFolders, excludedFileNames,
                            resolvedBoundary, budget);
                    }
                    else
                    {
                        Directory.CreateDirectory(destSubFolder);
                        File.WriteAllText(
                            Path.Combine(destSubFolder, "folder_not_found.txt"),
                            $"Source folder does not exist: {sourceSubFolder}\nGenerated on: {DateTime.Now}"
                        );
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached when, for example, subFolderNames is null or a marker cannot be written.
                // The error is recorded once for the whole source, and the remaining subfolders
                // are not attempted.
                try
                {
                    Directory.CreateDirectory(destPath);
                    File.WriteAllText(
                        Path.Combine(destPath, "copy_error.txt"),
                        $"Error copying from: {sourcePath}\nError: {ex.Message}\nGenerated on: {DateTime.Now}"
                    );
                }
                catch
                {
                    // If even this fails, just skip silently.
                }
            }
        }

        /// <summary>
        /// Accepts only a rooted path whose last component is a valid, non-blank file name with an
        /// extension, on a root that exists now. Example: C:\logs\out.txt passes when C:\ exists,
        /// C:\logs\out fails for lack of an extension, and out.txt fails for not being rooted.
        /// Neither the file nor its directory need exist, and any exception gives false.
        /// </summary>
        public static bool IsValidFilePath(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path))
                    return false;

                if (path.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                    return false;

                if (!Path.IsPathRooted(path))
                    return false;

                var fileName = Path.GetFileName(path);
                if (string.IsNullOrWhiteSpace(fileName) || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                    return false;

                if (string.IsNullOrEmpty(Path.GetExtension(path)))
                    return false;

                var directory = Path.GetPathRoot(path);
                if (directory == null || !Directory.Exists(directory))
                    return false;

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Missing is kept apart from Safe so the component walk can stop at the first absent
        /// component instead of probing below it.
        /// </summary>
        private enum ComponentState
        {
            Safe,
            Missing,
            Unsafe
        }
    }
}
