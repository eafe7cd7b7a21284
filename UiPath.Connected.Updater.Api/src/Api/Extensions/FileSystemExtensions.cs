/*
 * Deletes a directory only when it holds no entries, reporting whether none remains.
 */
using System.Diagnostics;
using System.Linq;
using UiPath.Connected.Updater.Api.FileSystem;

namespace UiPath.Connected.Updater.Api.Extensions
{
    public static class FileSystemExtensions
    {
        public static bool DeleteDirectoryIfEmpty(this IFileSystemAbstraction fileSystem, string directoryPath)
        {
            if (!fileSystem.Directory.Exists(directoryPath))
            {
                Trace.TraceInformation("Directory " + directoryPath + " does not exist, skipping deletion.");
                // A missing directory counts as success, so true means no directory is left.
                return true;
            }

            // Any file or subdirectory makes it non-empty, and it is then kept with false
            // returned.
            var isEmpty = !fileSystem.Directory.EnumerateFileSystemEntries(directoryPath).Any();
            if (!isEmpty)
            {
                Trace.TraceInformation("Directory " + directoryPath + " is not empty, skipping deletion.");
                return false;
            }

            Trace.Write("Deleting empty directory: " + directoryPath);
            try
            {
                fileSystem.Directory.Delete(directoryPath);
                return true;
            }
            catch (System.Exception ex)
            {
                // A failure, such as an entry appearing meanwhile or denied access, is logged and
                // returned as false instead of thrown.
                Trace.TraceWarning("Error deleting directory " + directoryPath + ": " + ex.Message);
            }
            return false;
        }
    }
}
