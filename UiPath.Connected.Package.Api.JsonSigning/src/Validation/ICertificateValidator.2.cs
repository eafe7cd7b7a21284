/*
 * Validates a signer certificate for a given signing time, throwing on failure; options choose
 * which checks run.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace UiPath.Connected.Package.Api.JsonSigning.Validation
{
    public interface ICertificateValidator
    {
        void ValidateCertificate(X509Certificate2 certificate, DateTime signingTime,
            CertificateValidationOptions options = CertificateValidationOptions.All);
    }
}
