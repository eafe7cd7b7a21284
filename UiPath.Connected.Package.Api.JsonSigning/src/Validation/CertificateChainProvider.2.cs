/*
 * Builds a fresh X509Chain for each certificate validation. Its policy comes from two flags fixed
 * at construction: whether revocation is checked online or only against cached data, and whether
 * an unknown revocation status is tolerated.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace UiPath.Connected.Package.Api.JsonSigning.Validation
{
    /// <summary>
    /// Creates a new chain per validation, with revocation checking per the constructor flags.
    /// </summary>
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
            // Offline mode alone turns on all three ignore-unknown flags, so with offline true the
            // ignoreRevocationUnknown argument has no effect. With both flags false, an unknown
            // revocation status fails the chain. The root is never checked for revocation, and the
            // verification time is the moment of the call.
            return new X509Chain
            {
                ChainPolicy = new X509ChainPolicy()
                {
                    RevocationMode = _offline ? X509RevocationMode.Offline : X509RevocationMode.Online,
                    RevocationFlag = X509RevocationFlag.ExcludeRoot,
                    VerificationFlags = _offline || _ignoreRevocationUnknown
                        ? X509VerificationFlags.IgnoreRootRevocationUnknown |
                          X509VerificationFlags.IgnoreCertificateAuthorityRevocationUnknown |
                          X509VerificationFlags.IgnoreEndRevocationUnknown
                        : X509VerificationFlags.NoFlag,
                    VerificationTime = DateTime.UtcNow
                },
            };
        }
    }
}
