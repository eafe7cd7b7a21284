/*
 * Computes a SHA-256 digest of a file's full contents by streaming it from disk, and returns it as
 * a hex string through ToHexString.
 */
using System.Security.Cryptography;
using UiPath.Connected.Package.Api.Patching.Extensions;

namespace UiPath.Connected.Package.Api.Packaging;

public class FileHash : IFileHash
{
    public string GetFileHash(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        using var sha256 = SHA256.Create();
        return sha256.ComputeHash(stream).ToHexString();
    }
}
