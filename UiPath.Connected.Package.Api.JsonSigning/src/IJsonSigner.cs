/*
 * Contract for producing a detached signature over JSON text and later checking JSON that embeds
 * one.
 */
using Microsoft.IdentityModel.Tokens;
using System.Security.Cryptography.X509Certificates;

namespace UiPath.Connected.Package.Api.JsonSigning;

public interface IJsonSigner
{
    JsonSignature Sign(string json, RsaSecurityKey rsaSecurityKey, X509Certificate2 publicCertificate);
    bool ValidateSignature(string json);
}
