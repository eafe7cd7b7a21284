/*
 * Reads the signing time and the signer certificate back out of a JWT header written during
 * signing. Each method throws InvalidOperationException when its entry is absent or malformed.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Cryptography.X509Certificates;

namespace UiPath.Connected.Package.Api.JsonSigning.Extensions;

public static class JwtHeaderExtensions
{
    public static DateTime ExtractSigningTime(this JwtHeader jwtHeaderObject)
    {
        if (!jwtHeaderObject.TryGetValue("iat", out var iatValue))
        {
            throw new InvalidOperationException("The JWT header does not contain an 'iat' (issued at) key.");
        }

        // Converting to a string and then parsing accepts iat whether it was stored as a number or
        // as numeric text; the value is taken as seconds since the Unix epoch and returned as UTC.
        if (!long.TryParse(iatValue.ToString(), out var iat))
        {
            throw new InvalidOperationException("The 'iat' value in the JWT header is not a valid Unix timestamp.");
        }

        return DateTimeOffset.FromUnixTimeSeconds(iat).UtcDateTime;
    }

    public static X509Certificate2 ExtractCertificate(this JwtHeader jwtHeaderObject)
    {
        if (string.IsNullOrWhiteSpace(jwtHeaderObject.X5c))
        {
            throw new InvalidOperationException("The JWT header does not contain a valid 'x5c' certificate chain.");
        }

        // Expects the single Base64 DER certificate that signing writes under x5c.
        return new X509Certificate2(Convert.FromBase64String(jwtHeaderObject.X5c));
    }
}
