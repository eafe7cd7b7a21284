/*
 * Signs JSON by turning it into a JWT payload, signing it with RS256, and keeping only the header
 * and signature segments. When checking, the payload is rebuilt from the JSON itself. Validation
 * removes the embedded signature node and reads the certificate and signing time from the header.
 * It then runs the certificate checks selected by CertificateValidationOptions and finally
 * verifies the JWT signature against the rebuilt payload. Both sides reserialize the JSON without
 * formatting, so whitespace differences do not matter, but any change to a property value breaks
 * verification.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Cryptography.X509Certificates;
using Microsoft.IdentityModel.Tokens;
using UiPath.Connected.Package.Api.JsonSigning.Extensions;
using UiPath.Connected.Package.Api.JsonSigning.Validation;

namespace UiPath.Connected.Package.Api.JsonSigning;

public class JsonSigner : IJsonSigner
{
    private readonly ICertificateValidator _certificateValidator;

    /// <summary>
    /// Defaults to All. Clearing flags skips the matching certificate checks in ValidateSignature,
    /// but the JWT signature itself is still verified.
    /// </summary>
    public CertificateValidationOptions CertificateValidationOptions { get; set; }

    public JsonSigner(ICertificateValidator certificateValidator)
    {
        _certificateValidator = certificateValidator ?? throw new ArgumentNullException(nameof(certificateValidator));
        CertificateValidationOptions = CertificateValidationOptions.All;
    }

    public JsonSignature Sign(string json, RsaSecurityKey rsaSecurityKey, X509Certificate2 publicCertificate)
    {
        ValidateSignInputs(json, rsaSecurityKey, publicCertificate);

        var payload = JObject.Parse(json);
        // Any existing signature node is dropped first, so re-signing already signed JSON covers
        // only the data, which matches what ValidateSignature rebuilds after removing the node.
        payload.RemoveSignature(false);
        var signingCredentials = new SigningCredentials(rsaSecurityKey, SecurityAlgorithms.RsaSha256);
        var jwtHeader = CreateJwtHeader(signingCredentials, publicCertificate);
        var jwtPayload = JwtPayload.Deserialize(payload.ToString(Formatting.None));
        var jwtToken = new JwtSecurityToken(jwtHeader, jwtPayload);
        var signedJwt = new JwtSecurityTokenHandler().WriteToken(jwtToken);
        // A compact JWT has the form header.payload.signature; the payload segment is discarded
        // because the JSON itself acts as the payload.
        var tokenParts = signedJwt.Split('.');

        return new JsonSignature { JwtHeader = tokenParts[0], JwtSignature = tokenParts[2] };
    }

    public bool ValidateSignature(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            throw new ArgumentNullException(nameof(json));
        }

        var payload = JObject.Parse(json);
        // Failures from here up to the try block, such as a missing signature node or an
        // unreadable header or certificate, are thrown; only failures inside the try produce
        // false.
        var signature = payload.ExtractRemoveSignature();
        // The header was stored Base64Url-encoded, so it decodes directly into the header object
        // that carries x5c and iat.
        var jwtObject = JwtHeader.Base64UrlDeserialize(signature.JwtHeader);
        using var certificate = jwtObject.ExtractCertificate();
        using var rsa = certificate.GetRSAPublicKey();
        // Caching is turned off so that no cached signature provider keeps using this RSA instance
        // after it is disposed when the method returns.
        var rsaSecurityKey = new RsaSecurityKey(rsa)
        {
            CryptoProviderFactory = new CryptoProviderFactory { CacheSignatureProviders = false }
        };
        // The token is reassembled from the stored header and signature around a payload
        // re-encoded from the current JSON, so any edited value changes the payload and fails
        // verification.
        var jwt = GetJwt(payload, signature);

        try
        {
            // The signing time is the header's iat, set at signing, and it is the value compared
            // with the certificate's validity period.
            var sigingTime = jwtObject.ExtractSigningTime();
            _certificateValidator.ValidateCertificate(certificate, sigingTime, CertificateValidationOptions);
            ValidateJwtToken(jwt, rsaSecurityKey);
            return true;
        }
        catch (Exception e)
        {
            // Any failure in the time, certificate or token checks is traced and reported as false
            // rather than thrown.
            Trace.TraceError("Signature validation failed {0}", e);
            return false;
        }
    }

    private void ValidateSignInputs(string json, RsaSecurityKey rsaSecurityKey, X509Certificate2 publicCertificate)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            throw new ArgumentNullException(nameof(json));
        }

        if (rsaSecurityKey == null)
        {
            throw new ArgumentNullException(nameof(rsaSecurityKey));
        }

        if (publicCertificate == null)
        {
            throw new ArgumentNullException(nameof(publicCertificate));
        }
    }

    private JwtHeader CreateJwtHeader(SigningCredentials credentials, X509Certificate2 publicCertificate)
    {
        var header = new JwtHeader(credentials);
        // The signer's certificate travels inside the header, so validation needs no separate key
        // lookup.
        header.Add("x5c", Convert.ToBase64String(publicCertificate.RawData));
        // iat holds Unix seconds at the moment of signing and is later read by ExtractSigningTime.
        header.Add("iat", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        header.Add("version", JsonSignature.CurrentSignatureVersion);

        return header;
    }

    private void ValidateJwtToken(string jwt, RsaSecurityKey securityKey)
    {
        var tokenHandler = new JwtSecurityTokenHandler();
        // ValidateToken throws when the signature does not match the key; ValidateSignature
        // catches that exception and turns it into false.
        tokenHandler.ValidateToken(jwt, new TokenValidationParameters
        {
            ValidateIssuer = false,
            ValidateAudience = false,
            ValidateLifetime = false,
            ValidateIssuerSigningKey = true,
            IssuerSigningKey = securityKey
        }, out _);
    }

    private string GetJwt(JObject payload, JsonSignature signature)
    {
        string jsonPayload = payload.ToString(Formatting.None);
        var jwtPayload = JwtPayload.Deserialize(jsonPayload);
        return $"{signature.JwtHeader}.{jwtPayload.Base64UrlEncode()}.{signature.JwtSignature}";
    }
}
