/*
 * Extension helpers on the IFileSystem abstraction, so creating temp folders and copying folders
 * work the same against a mock or the real disk.
 */
using System.IO.Abstractions;

namespace UiPath.Connected.Package.Api.Packaging.Helpers;

public static class FileSystemExtensions
{
    /// <summary>Creates and returns a new empty folder under the temp folder.</summary>
    public static string GetTemporaryDirectory(this IFileSystem fileSystem)
    {
        // The random name makes a clash unlikely, and CreateDirectory does not fail if the folder
        // already exists.
        var path = fileSystem.Path.Combine(fileSystem.Path.GetTempPath(), fileSystem.Path.GetRandomFileName());
        fileSystem.Directory.CreateDirectory(path);
        return path;
    }

    public static void CopyDirectory(this IFileSystem fileSystem, string source, string destination, bool recursive)
    {
        fileSystem.Directory.CreateDirectory(destination);
        foreach (var file in fileSystem.Directory.GetFiles(source))
        {
            // Files that already exist at the destination are overwritten.
            fileSystem.File.Copy(file, fileSystem.Path.Combine(destination, fileSystem.Path.GetFileName(file)), true);
        }
        if (!recursive) return;
        foreach (var folder in fileSystem.Directory.GetDirectories(source))
        {
            // The recursive call passes true, so every level below is copied, and each call
            // creates its own destination folder first.
            fileSystem.CopyDirectory(folder, fileSystem.Path.Combine(destination, fileSystem.Path.GetFileName(folder)), true);
        }
    }
}
