/*
 * Checks a signer certificate against up to three rules selected by flags: its chain builds, the
 * signing time lies within its validity period, and its subject equals one fixed distinguished
 * name. Checks run in that order, and the first failure throws CryptographicException, so the
 * later checks are skipped. Chain building is delegated to ICertificateChainProvider. Chain
 * failures include a text dump of the chain status and of each element's status.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace UiPath.Connected.Package.Api.JsonSigning.Validation
{
    public class CertificateValidator : ICertificateValidator
    {
        /// <summary>
        /// Supplies a new X509Chain for each validation; the provider's settings decide how that
        /// chain is built.
        /// </summary>
        private readonly ICertificateChainProvider _chainProvider;

        public CertificateValidator(ICertificateChainProvider chainProvider)
        {
            _chainProvider = chainProvider;
        }

        public void ValidateCertificate(X509Certificate2 certificate, DateTime signingTime,
            CertificateValidationOptions options = CertificateValidationOptions.All)
        {
            if (certificate is null)
            {
                throw new ArgumentNullException(nameof(certificate), "Certificate cannot be null.");
            }

            // HasFlag tests each bit, so All, with every bit set, runs all three checks, and None
            // runs none.
            if (options.HasFlag(CertificateValidationOptions.ValidateChain))
                ValidateChain(certificate);

            if (options.HasFlag(CertificateValidationOptions.ValidateSigningTime))
                ValidateSigningTime(certificate, signingTime);

            if (options.HasFlag(CertificateValidationOptions.ValidateSubject))
                ValidateSubject(certificate);
        }

        private void ValidateChain(X509Certificate2 certificate)
        {
            Trace.WriteLine("Validating certificate chain...");

            // The chain is disposed when this method ends, after its status has been read for any
            // error message.
            using var chain = _chainProvider.CreateChain();
            if (chain is null)
            {
                throw new ArgumentNullException("Chain provided cannot be null.");
            }

            bool isValid;
            try
            {
                // Build can either return false or throw; both paths end in a
                // CryptographicException carrying the status text.
                isValid = chain.Build(certificate);
            }
            catch (CryptographicException ex)
            {
                var exChainStatus = GetChainStatus(chain);
                throw new CryptographicException($"Certificate chain build failed: {ex.Message}\n{exChainStatus}", ex);
            }

            if (!isValid)
            {
                var chainStatus = GetChainStatus(chain);
                throw new CryptographicException("Certificate chain is invalid." + "\n" + chainStatus);
            }
        }

        private static string GetChainStatus(X509Chain chain)
        {
            // Null-conditional access below turns a missing chain or status list into an empty
            // section instead of an exception.
            var separator = "\n";

            // Chain-level status
            var statusInfo = string.Join(separator, chain?.ChainStatus?.Select(s =>
                $"{s.Status}: {s.StatusInformation}") ?? Array.Empty<string>());

            // Per-element statuses
            var elementsInfo = string.Join(separator, chain?.ChainElements?.Cast<X509ChainElement>().Select(
                (e, i) =>
                {
                    var elementStatus = string.Join(", ", e.ChainElementStatus.Select(s =>
                        $"{s.Status}: {s.StatusInformation.Trim()}"));
                    // Indexes follow the chain order, from the validated certificate at 0 toward
                    // the root; an element with no problems shows Status=[].
                    return $"  [{i}] Subject={e.Certificate.Subject}, Issuer={e.Certificate.Issuer}, Thumbprint={e.Certificate.Thumbprint}, Status=[{elementStatus}]";
                }) ?? Array.Empty<string>());

            return $"{statusInfo}{separator}ChainElements:{separator}{elementsInfo}";
        }

        private void ValidateSigningTime(X509Certificate2 certificate, DateTime signingTime)
        {
            // Both bounds are inclusive: a signing time equal to NotBefore or NotAfter passes,
            // while one second past NotAfter fails.
            if (certificate.NotBefore > signingTime || certificate.NotAfter < signingTime)
            {
                throw new CryptographicException("Signing was not performed during certificate's validity period.");
            }
        }

        public void ValidateSubject(X509Certificate2 certificate)
        {
            const string expectedSubject = "CN=\"UiPath, Inc.\", O=\"UiPath, Inc.\", L=New York, S=New York, C=US";
            // Ordinal comparison of the whole subject string, so any difference in attribute
            // order, quoting or spacing fails.
            if (certificate.Subject != expectedSubject)
            {
                throw new CryptographicException($"Certificate issuer is \"{certificate.Issuer}\". Expected \"{expectedSubject}\".");
            }
        }
    }
}
