/*
 * Signs JSON with RSA-SHA256 as a JWT whose payload segment is left out of the stored signature,
 * and validates such documents. Sign turns the JSON, minus any DigitalSignature node, into a JWT
 * and keeps only the header and signature segments; the header carries the certificate, issue time
 * and schema version. ValidateSignature removes the node and rebuilds the compact JWT from the
 * remaining JSON. It then checks the embedded certificate through the injected validator before
 * checking the RSA signature.
 */
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Cryptography.X509Certificates;
using UiPath.Connected.Package.Api.JsonSigning.Extensions;
using UiPath.Connected.Package.Api.JsonSigning.Validation;

namespace UiPath.Connected.Package.Api.JsonSigning
{
    public class JsonSigner : IJsonSigner
    {
        private readonly ICertificateValidator _certificateValidator;

        /// <summary>
        /// Set to All in the constructor; clearing flags skips the matching certificate checks but
        /// never the signature check itself.
        /// </summary>
        public CertificateValidationOptions CertificateValidationOptions { get; set; }

        public JsonSigner(ICertificateValidator certificateValidator)
        {
            _certificateValidator = certificateValidator ?? throw new ArgumentNullException(nameof(certificateValidator));
            CertificateValidationOptions = CertificateValidationOptions.All;
        }

        public JsonSignature Sign(string json,
            RsaSecurityKey rsaSecurityKey, X509Certificate2 publicCertificate)
        {
            this.ValidateSignInputs(json, rsaSecurityKey, publicCertificate);
            JObject payload = JObject.Parse(json);
            // Removing an existing signature first means re-signing a signed document covers the
            // same content that ValidateSignature later reconstructs.
            payload.RemoveSignature(false);
            SigningCredentials signingCredentials = new(rsaSecurityKey, SecurityAlgorithms.RsaSha256);
            JwtHeader jwtHeader = CreateJwtHeader(signingCredentials, publicCertificate);
            var jwtPayload = JwtPayload.Deserialize(payload.ToString(Formatting.None));
            JwtSecurityToken jwt = new(jwtHeader, jwtPayload);
            // The compact JWT is header.payload.signature; index 1, the payload, is dropped
            // because it is regenerated from the JSON during validation.
            string[] tokens = new JwtSecurityTokenHandler().WriteToken(jwt).Split('.');
            JsonSignature signature = new()
            {
                JwtHeader = tokens[0],
                JwtSignature = tokens[2],
            };
            return signature;
        }

        public bool ValidateSignature(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                throw new ArgumentNullException(nameof(json));
            }

            JObject payload = JObject.Parse(json);

            // Parse errors, a missing signature node or an unreadable certificate throw from here
            // instead of returning false, since they happen before the try block.
            JsonSignature signature = payload.ExtractRemoveSignature();
            JwtHeader jwtHeader = JwtHeader.Base64UrlDeserialize(signature.JwtHeader);

            using X509Certificate2 certificate = jwtHeader.ExtractCertificate();
            using var rsa = certificate.GetRSAPublicKey();
            // Provider caching is turned off because this RSA instance is disposed when the method
            // returns.
            RsaSecurityKey rsaSecurityKey = new RsaSecurityKey(rsa)
            {
                CryptoProviderFactory = new CryptoProviderFactory()
                {
                    CacheSignatureProviders = false
                }
            };

            string jwt = GetJwt(payload, signature);

            try
            {
                DateTime signingTime = jwtHeader.ExtractSigningTime();
                // Certificate checks run before the cryptographic check, and any exception from
                // either, or from reading iat, is logged and turned into false.
                _certificateValidator.ValidateCertificate(certificate, signingTime, this.CertificateValidationOptions);
                this.ValidateJwtToken(jwt, rsaSecurityKey);
                return true;
            }
            catch (Exception e)
            {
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

            if (rsaSecurityKey is null)
            {
                throw new ArgumentNullException(nameof(rsaSecurityKey));
            }

            if (publicCertificate is null)
            {
                throw new ArgumentNullException(nameof(publicCertificate));
            }
        }

        private JwtHeader CreateJwtHeader(SigningCredentials credentials, X509Certificate2 publicCertificate)
        {
            JwtHeader jwtHeader = new(credentials);
            // Stored as a single Base64 string of the DER bytes, which is the form
            // ExtractCertificate decodes.
            jwtHeader.Add("x5c", Convert.ToBase64String(publicCertificate.RawData));
            // Signing time in whole Unix seconds; validation compares it against the certificate's
            // validity period.
            jwtHeader.Add("iat", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            jwtHeader.Add("version", JsonSignature.CurrentSignatureVersion);
            return jwtHeader;
        }

        private void ValidateJwtToken(string jwt, RsaSecurityKey securityKey)
        {
            // Issuer, audience and lifetime are not checked, so the outcome depends only on the
            // signature verifying against the key from the embedded certificate; a mismatch
            // throws.
            new JwtSecurityTokenHandler().ValidateToken(jwt, new TokenValidationParameters()
            {
                ValidateIssuer = false,
                ValidateAudience = false,
                ValidateLifetime = false,
                ValidateIssuerSigningKey = true,
                IssuerSigningKey = securityKey
            }, out SecurityToken validatedToken);
        }

        private string GetJwt(JObject payload, JsonSignature signature)
        {
            string jsonString = payload.ToString(Formatting.None);
            // Goes through the same JwtPayload deserialization as Sign, so the rebuilt segment
            // matches the signed bytes only if the remaining JSON serializes the same way it did
            // at signing.
            string encodedJson = JwtPayload.Deserialize(jsonString).Base64UrlEncode();

            return $"{signature.JwtHeader}.{encodedJson}.{signature.JwtSignature}";
        }
    }
}
