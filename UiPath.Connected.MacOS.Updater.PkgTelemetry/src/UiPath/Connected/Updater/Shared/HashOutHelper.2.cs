/*
 * Hashes strings to Base64 SHA-256 digests with one shared hasher; null or empty input passes
 * through unchanged.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace UiPath.Connected.Updater.Shared;

internal static class HashOutHelper
{
    private static readonly HashAlgorithm hashAlgorithm = SHA256.Create();

    public static string Sha256(string input)
    {
        // Callers are serialized because one hasher instance is shared, and ComputeHash on a
        // shared instance is not thread-safe.
        lock (hashAlgorithm)
        {
            var inputBytes = Encoding.UTF8.GetBytes(input);
            var hash = hashAlgorithm.ComputeHash(inputBytes);
            return Convert.ToBase64String(hash);
        }
    }

    public static string HashOut(string input) => !string.IsNullOrEmpty(input) ? Sha256(input) : input;
}
