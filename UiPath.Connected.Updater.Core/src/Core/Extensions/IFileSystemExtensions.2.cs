/*
 * Deletes a folder through the IDirectory abstraction only when the path is non-null, exists and
 * has no entries.
 */
using System.IO.Abstractions;

namespace UiPath.Connected.Updater.Core.Extensions;

public static class IFileSystemExtensions
{
    public static void DeleteFolderIfEmpty(this IDirectory directory, string? path)
    {
        if (path != null && directory.Exists(path) && directory.GetFileSystemEntries(path).Length == 0)
        {
            directory.Delete(path);
        }
    }
}
