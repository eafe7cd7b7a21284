/*
 * Contracts for producing a signature over JSON text and checking it, and for models that carry
 * that signature as a property.
 */
using System.Security.Cryptography.X509Certificates;
using Microsoft.IdentityModel.Tokens;

namespace UiPath.Connected.Package.Api.JsonSigning
{
    public interface IJsonSigner
    {
        JsonSignature Sign(string json, RsaSecurityKey rsaSecurityKey, X509Certificate2 publicCertificate);

        bool ValidateSignature(string json);
    }

    public interface ISignedJson
    {
        JsonSignature DigitalSignature { get; set; }

        bool IsSigned { get; }

        bool ShouldSerializeDigitalSignature();
    }
}
