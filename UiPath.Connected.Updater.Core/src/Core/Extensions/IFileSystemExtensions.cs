/*
 * Removes a directory only if it exists and has no entries; otherwise leaves it alone.
 */
using System.IO.Abstractions;

namespace UiPath.Connected.Updater.Core.Extensions;

public static class IFileSystemExtensions
{
    public static void DeleteFolderIfEmpty(this IDirectory directory, string path)
    {
        // A null path does nothing.
        if (path != null && directory.Exists(path) && directory.GetFileSystemEntries(path).Length == 0)
        {
            directory.Delete(path);
        }
    }
}
