/*
 * Reads the signing time and signer certificate back out of a JWT header built by JsonSigner,
 * which stores "iat" as Unix seconds and "x5c" as one Base64 string.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Cryptography.X509Certificates;

namespace UiPath.Connected.Package.Api.JsonSigning.Extensions
{
    public static class JwtHeaderExtensions
    {
        public static DateTime ExtractSigningTime(this JwtHeader jwtHeaderObject)
        {
            if (!jwtHeaderObject.TryGetValue("iat", out var iat))
            {
                throw new InvalidOperationException("The JWT header does not contain an 'iat' (issued at) key.");
            }

            // The value is parsed through its text, so it is accepted whether the header holds it
            // as a number or as a numeric string.
            if (!long.TryParse(iat.ToString(), out long issuedAtSeconds))
            {
                throw new InvalidOperationException("The 'iat' value in the JWT header is not a valid Unix timestamp.");
            }
            
            // The result has Kind Utc, and 0 maps to the Unix epoch.
            return DateTimeOffset.FromUnixTimeSeconds(issuedAtSeconds).UtcDateTime;
        }

        public static X509Certificate2 ExtractCertificate(this JwtHeader jwtHeaderObject)
        {
            if (string.IsNullOrWhiteSpace(jwtHeaderObject.X5c))
            {
                throw new InvalidOperationException("The JWT header does not contain a valid 'x5c' certificate chain.");
            }

            // The whole value is decoded as one DER certificate, so only a single certificate is
            // read from it.
            return new X509Certificate2(Convert.FromBase64String(jwtHeaderObject.X5c));
        }
    }
}
