/*
 * Converts bytes to an uppercase hex string with no separators, and parses a hex string back into
 * bytes, two characters per byte.
 */
using System;
using System.Linq;

namespace UiPath.Connected.Package.Api.Patching.Extensions
{
    public static class ByteArrayExtensions
    {
        public static string ToHexString(this byte[] byteArray)
        {
            return BitConverter.ToString(byteArray).Replace("-", "").ToUpperInvariant();
        }

        public static byte[] ToByteArray(this string hexString)
        {
            if (hexString.Length % 2 != 0)
                throw new ArgumentException("Hex string must have an even length.", nameof(hexString));

            // Each byte is a two-character slice parsed as base 16, so "0AFF" gives {0x0A, 0xFF};
            // a non-hex character makes Convert.ToByte throw.
            return Enumerable.Range(0, hexString.Length / 2)
                             .Select(x => Convert.ToByte(hexString.Substring(x * 2, 2), 16))
                             .ToArray();
        }
    }
}
