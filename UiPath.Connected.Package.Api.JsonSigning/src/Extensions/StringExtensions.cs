/*
 * Converts between text, Base64 and uppercase hex with no separators, using UTF-8 for the text
 * side.
 */
using System;
using System.Text;

namespace UiPath.Connected.Package.Api.JsonSigning.Extensions;

public static class StringExtensions
{
    public static string Base64Encode(this string plainText)
    {
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(plainText));
    }

    public static string Base64Decode(this string base64EncodedData)
    {
        byte[] decodedBytes = Convert.FromBase64String(base64EncodedData);
        return Encoding.UTF8.GetString(decodedBytes);
    }

    public static string ToHexString(this byte[] byteArray)
    {
        // BitConverter produces "0A-FF"; removing the dashes gives "0AFF".
        return BitConverter.ToString(byteArray).Replace("-", "").ToUpperInvariant();
    }

    public static byte[] ToByteArray(this string hexString)
    {
        // Each byte needs two hex digits, so an odd length is rejected; a non-hex character makes
        // Convert.ToByte throw a FormatException.
        if (hexString.Length % 2 != 0)
            throw new ArgumentException("Hex string must have an even length.", nameof(hexString));

        var bytes = new byte[hexString.Length / 2];
        for (int i = 0; i < hexString.Length; i += 2)
        {
            // For example, "0AFF" yields 0x0A and then 0xFF; the digits may be upper or lower
            // case.
            bytes[i / 2] = Convert.ToByte(hexString.Substring(i, 2), 16);
        }
        return bytes;
    }
}
