/*
 * Hashes strings to the Base64 form of the SHA-256 digest of their UTF-8 bytes, sharing one
 * algorithm instance across calls; HashOut leaves null or empty input unchanged.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace UiPath.Connected.Updater.Shared
{
    internal static class HashOutHelper
    {
        private static readonly HashAlgorithm hashAlgorithm = SHA256.Create();

        public static string Sha256(string input)
        {
            // The shared HashAlgorithm instance is not safe for concurrent ComputeHash calls, so
            // every hash runs under its lock.
            lock (hashAlgorithm)
            {
                byte[] b = Encoding.UTF8.GetBytes(input);
                byte[] hashOut = hashAlgorithm.ComputeHash(b);
                // A 32-byte digest always encodes to 44 Base64 characters.
                return Convert.ToBase64String(hashOut);
            }
        }

        public static string HashOut(string input)
        {
            return !string.IsNullOrEmpty(input) ? Sha256(input) : input;
        }
    }
}
