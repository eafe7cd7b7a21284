/*
 * Builds X509Chain instances whose revocation policy comes from two constructor flags. Each
 * chain's extra store is filled with intermediate certificates embedded as .cer resources in this
 * assembly. Those certificates are read once, lazily, and shared by every chain, so a chain can be
 * completed without the intermediates being installed on the machine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

namespace UiPath.Connected.Package.Api.JsonSigning.Validation;

public class CertificateChainProvider : ICertificateChainProvider
{
    private readonly bool _ignoreRevocationUnknown;
    private readonly bool _offline;

    public CertificateChainProvider(bool ignoreRevocationUnknown = false, bool offline = false)
    {
        _ignoreRevocationUnknown = ignoreRevocationUnknown;
        _offline = offline;
    }

    public X509Chain CreateChain()
    {
        // Offline mode checks revocation only against cached data. Like ignoreRevocationUnknown,
        // it tolerates unknown revocation status for the end and CA certificates, and the root is
        // excluded from revocation checks. The verification time is the moment the chain is
        // created, not the signing time.
        var chain = new X509Chain
        {
            ChainPolicy = new X509ChainPolicy
            {
                RevocationMode = _offline ? X509RevocationMode.Offline : X509RevocationMode.Online,
                RevocationFlag = X509RevocationFlag.ExcludeRoot,
                VerificationFlags = _offline || _ignoreRevocationUnknown
                    ? X509VerificationFlags.IgnoreEndRevocationUnknown | X509VerificationFlags.IgnoreCertificateAuthorityRevocationUnknown
                    : X509VerificationFlags.NoFlag,
                VerificationTime = DateTime.UtcNow
            }
        };
        chain.ChainPolicy.ExtraStore.AddRange(EmbeddedCertificates.Value);
        return chain;
    }

    /// <summary>
    /// Shared across all instances; loading happens on the first CreateChain call and the same
    /// array is reused after that.
    /// </summary>
    private static readonly Lazy<X509Certificate2[]> EmbeddedCertificates = new(
        () => EmbeddedIntermediateCertificates.Load().ToArray());
}

public static class EmbeddedIntermediateCertificates
{
    public static IEnumerable<X509Certificate2> Load() => LoadFromAssembly(typeof(EmbeddedIntermediateCertificates).Assembly);

    internal static IEnumerable<X509Certificate2> LoadFromAssembly(Assembly assembly)
    {
        foreach (var name in assembly.GetManifestResourceNames())
        {
            // Only resource names ending in .cer are read, and each is parsed as a certificate; a
            // malformed one throws when the sequence is enumerated during the first load.
            if (!name.EndsWith(".cer"))
            {
                continue;
            }

            using var stream = assembly.GetManifestResourceStream(name);
            if (stream is null)
            {
                continue;
            }

            // The resource is copied into a byte array because the certificate constructor used
            // here takes bytes.
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            yield return new X509Certificate2(buffer.ToArray());
        }
    }
}
