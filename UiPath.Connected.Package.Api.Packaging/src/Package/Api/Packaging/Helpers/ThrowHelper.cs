/*
 * Guard clauses that throw the standard argument and file exceptions. CallerArgumentExpression
 * fills in the caller's argument text, so ThrowIfNull(manifest) reports "manifest" as the
 * parameter name.
 */
using System.IO.Abstractions;
using System.Runtime.CompilerServices;

namespace UiPath.Connected.Package.Api.Packaging.Helpers;

public static class ThrowHelper
{
    public static void ThrowIfNull(object? argument, [CallerArgumentExpression(nameof(argument))] string? name = null)
        => ArgumentNullException.ThrowIfNull(argument, name);

    public static void ThrowIfNullOrWhiteSpace(string? argument, [CallerArgumentExpression(nameof(argument))] string? name = null)
        => ArgumentException.ThrowIfNullOrWhiteSpace(argument, name);

    public static void ThrowIfFileNotExists(IFileSystem fileSystem, string path)
    {
        if (!fileSystem.File.Exists(path))
        {
            // Both the message and the FileName property carry the missing path.
            throw new FileNotFoundException($"The file \"{path}\" does not exist.", path);
        }
    }
}
