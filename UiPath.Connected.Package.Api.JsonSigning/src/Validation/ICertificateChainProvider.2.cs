/*
 * Creates the X509Chain used for each certificate chain check.
 */
using System.Security.Cryptography.X509Certificates;

namespace UiPath.Connected.Package.Api.JsonSigning.Validation
{
    public interface ICertificateChainProvider
    {
        X509Chain CreateChain();
    }
}
