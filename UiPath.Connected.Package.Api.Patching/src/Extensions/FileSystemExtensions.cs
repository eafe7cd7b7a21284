/*
 * Extension helpers on the file-system abstraction. One combines a root and a folder name, creates
 * that folder and returns its path; the other computes relative paths through PathNetCore.
 */
using System.IO.Abstractions;
using UiPath.Connected.Package.Api.Patching.Utils;

namespace UiPath.Connected.Package.Api.Patching.Extensions;

public static class FileSystemExtensions
{
    public static string CombineCreateDirectory(this IFileSystem fileSystem, string root, string directoryName)
    {
        var path = fileSystem.Path.Combine(root, directoryName);
        fileSystem.Directory.CreateDirectory(path);
        return path;
    }

    public static string GetRelativePath(this IPath pathAbstraction, string relativeTo, string path)
    {
        return PathNetCore.GetRelativePath(relativeTo, path);
    }
}
