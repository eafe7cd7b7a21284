/*
 * Deletes a directory only when it has no entries, and reports through the return value whether
 * the directory is now gone.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UiPath.Connected.Updater.Api.FileSystem;

namespace UiPath.Connected.Updater.Api.Extensions;

public static class FileSystemExtensions
{
    public static bool DeleteDirectoryIfEmpty(this IFileSystemAbstraction fileSystem, string directoryPath)
    {
        if (!fileSystem.Directory.Exists(directoryPath))
        {
            Trace.TraceInformation($"Directory {directoryPath} does not exist, skipping deletion.");
            // A missing directory counts as success, so true means the directory is absent
            // afterwards.
            return true;
        }

        if (fileSystem.Directory.EnumerateFileSystemEntries(directoryPath).Any())
        {
            Trace.TraceInformation($"Directory {directoryPath} is not empty, skipping deletion.");
            // Any file or subdirectory keeps the directory; nothing is deleted recursively.
            return false;
        }

        Trace.Write($"Deleting empty directory: {directoryPath}");
        // A failing delete, such as one hitting an entry created after the check, is logged and
        // returns false rather than throwing.
        try
        {
            fileSystem.Directory.Delete(directoryPath);
            return true;
        }
        catch (Exception ex)
        {
            Trace.TraceWarning($"Error deleting directory {directoryPath}: {ex.Message}");
        }
        return false;
    }
}
