/*
 * Computes a file's SHA-256 digest as an uppercase hex string. The file is streamed through the
 * hash rather than loaded whole, and GenericFilePatcher compares these strings to detect identical
 * files.
 */
using System.IO;
using System.IO.Abstractions;
using System.Security.Cryptography;
using UiPath.Connected.Package.Api.Patching.Extensions;

namespace UiPath.Connected.Package.Api.Patching.Utils
{
    public static class Helpers
    {
        public static string ComputeFileHash(IFileSystem fileSystem, string filePath)
        {
            using (var sha256Hash = SHA256.Create())
            {
                using (var stream = fileSystem.File.OpenRead(filePath))
                {
                    return sha256Hash.ComputeHash(stream).ToHexString();
                }
            }
        }
    }
}
