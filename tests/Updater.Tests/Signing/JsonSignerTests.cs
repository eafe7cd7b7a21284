/*
 * Signs a small JSON document with a newly generated self-signed RSA certificate and attaches the
 * signature to it. The test then checks that validation passes, fails after an edit to the signed
 * content, and fails when all certificate checks are requested.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json.Linq;
using UiPath.Connected.Package.Api.JsonSigning;
using UiPath.Connected.Package.Api.JsonSigning.Extensions;
using UiPath.Connected.Package.Api.JsonSigning.Validation;
using Xunit;

namespace Updater.Tests.Signing;

public class JsonSignerTests
{
    [Fact]
    public void SignedDocumentValidatesUntilAltered()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=Test Signer", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Validity runs from one day back to one day ahead, so the signing time falls inside it.
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var signer = new JsonSigner(new CertificateValidator(new CertificateChainProvider(offline: true)));

        var document = JObject.Parse("{\"Version\":\"1.2.3\",\"Files\":[{\"Name\":\"a\",\"Size\":3}]}");
        document.AddSignature(signer.Sign(document.ToString(), new RsaSecurityKey(rsa), certificate));
        var signed = document.ToString();

        // Only signing time is checked here, so the self-signed certificate is accepted and only
        // content changes break the signature.
        signer.CertificateValidationOptions = CertificateValidationOptions.ValidateSigningTime;
        Assert.True(signer.ValidateSignature(signed));
        Assert.False(signer.ValidateSignature(signed.Replace("1.2.3", "9.9.9")));

        // Requesting every certificate check makes the same signed text fail with this self-signed
        // certificate.
        signer.CertificateValidationOptions = CertificateValidationOptions.All;
        Assert.False(signer.ValidateSignature(signed));
    }
}
