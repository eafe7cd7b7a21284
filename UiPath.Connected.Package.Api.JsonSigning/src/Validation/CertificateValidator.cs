/*
 * Applies up to three independent checks to a signer certificate, each enabled by a flag. The
 * checks are chain building through the injected provider, the signing time falling inside the
 * certificate's validity period, and an exact subject match. Each failed check throws, so a normal
 * return means every selected check passed; with None, nothing is checked. The checks run in a
 * fixed order, chain first, and stop at the first failure.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace UiPath.Connected.Package.Api.JsonSigning.Validation;

public class CertificateValidator : ICertificateValidator
{
    private readonly ICertificateChainProvider _chainProvider;
    
    public CertificateValidator(ICertificateChainProvider chainProvider)
    {
        _chainProvider = chainProvider;
    }


    public void ValidateCertificate(X509Certificate2 certificate, DateTime signingTime, CertificateValidationOptions options = CertificateValidationOptions.All)
    {
        if (certificate == null)
        {
            throw new ArgumentNullException(nameof(certificate), "Certificate cannot be null.");
        }

        // HasFlag tests each bit on its own, so All, which has every bit set, runs each check,
        // while ValidateChain | ValidateSubject (value 5) skips only the time check.
        if (options.HasFlag(CertificateValidationOptions.ValidateChain))
        {
            ValidateChain(certificate);
        }

        if (options.HasFlag(CertificateValidationOptions.ValidateSigningTime))
        {
            ValidateSigningTime(certificate, signingTime);
        }

        if (options.HasFlag(CertificateValidationOptions.ValidateSubject))
        {
            ValidateSubject(certificate);
        }
    }

    private void ValidateChain(X509Certificate2 certificate)
    {
        Trace.WriteLine("Validating certificate chain...");
        // The chain is disposed when this method returns, so the provider must return a new
        // instance on each call.
        using var chain = _chainProvider.CreateChain();
        if (chain == null)
        {
            throw new ArgumentNullException("Chain provided cannot be null.");
        }

        bool chainBuilt;
        try
        {
            // Build returns false for ordinary policy failures such as an untrusted root or a
            // revoked certificate, while some platform errors surface as exceptions. Both paths
            // end in a CryptographicException with the chain status attached.
            chainBuilt = chain.Build(certificate);
        }
        catch (CryptographicException e)
        {
            var status = GetChainStatus(chain);
            throw new CryptographicException("Certificate chain build failed: " + e.Message + "\n" + status, e);
        }

        if (!chainBuilt)
        {
            var status = GetChainStatus(chain);
            throw new CryptographicException("Certificate chain is invalid." + "\n" + status);
        }
    }

    private static string GetChainStatus(X509Chain? chain)
    {
        var nl = "\n";
        // A null chain, status list or element list yields empty text instead of throwing, so
        // building the diagnostics never hides the original error.
        var status = string.Join(nl, chain?.ChainStatus?.Select(s => $"{s.Status}: {s.StatusInformation}") ?? []);
        var nl2 = "\n";
        var elements = string.Join(nl2, chain?.ChainElements?.Cast<X509ChainElement>().Select((e, i) =>
        {
            var elementStatus = string.Join(", ", e.ChainElementStatus.Select(s => $"{s.Status}: {s.StatusInformation.Trim()}"));
            // Elements are listed by index starting from the leaf, for example "  [0] Subject=...,
            // Issuer=..., Thumbprint=..., Status=[...]".
            return $"  [{i}] Subject={e.Certificate.Subject}, Issuer={e.Certificate.Issuer}, Thumbprint={e.Certificate.Thumbprint}, Status=[{elementStatus}]";
        }) ?? []);
        return $"{status}\nChainElements:\n{elements}";
    }

    private void ValidateSigningTime(X509Certificate2 certificate, DateTime signingTime)
    {
        // The bounds are inclusive: a signing time exactly equal to NotBefore or NotAfter passes.
        if (certificate.NotBefore > signingTime ||
            certificate.NotAfter < signingTime)
        {
            throw new CryptographicException("Signing was not performed during certificate's validity period.");
        }
    }

    public void ValidateSubject(X509Certificate2 certificate)
    {
        // The whole subject string must match exactly, including quoting and component order; any
        // other certificate fails even when its chain is valid.
        if (certificate.Subject != "CN=\"UiPath, Inc.\", O=\"UiPath, Inc.\", L=New York, S=New York, C=US")
        {
            throw new CryptographicException(
                $"Certificate issuer is \"{certificate.Issuer}\". Expected \"{"CN=\"UiPath, Inc.\", O=\"UiPath, Inc.\", L=New York, S=New York, C=US"}\".");
        }
    }
}
