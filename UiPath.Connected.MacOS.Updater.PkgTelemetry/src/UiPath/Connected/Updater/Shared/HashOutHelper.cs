/*
 * Hashes a string with SHA-256 and returns the 32-byte digest as Base64; HashOut passes null or
 * empty input through unchanged.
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
        // The single shared HashAlgorithm instance can't run concurrent ComputeHash calls, so each
        // hash holds this lock.
        lock (hashAlgorithm)
        {
            byte[] textData = Encoding.UTF8.GetBytes(input);
            byte[] hash = hashAlgorithm.ComputeHash(textData);
            return Convert.ToBase64String(hash);
        }
    }

    public static string HashOut(string input)
    {
        if (string.IsNullOrEmpty(input))
            return input;
        return Sha256(input);
    }
}
