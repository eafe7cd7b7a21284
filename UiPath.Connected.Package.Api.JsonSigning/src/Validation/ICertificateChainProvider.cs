/*
 * Supplies a configured chain for each certificate validation; returning null makes chain
 * validation throw.
 */
using System.Security.Cryptography.X509Certificates;

namespace UiPath.Connected.Package.Api.JsonSigning.Validation;

public interface ICertificateChainProvider
{
    X509Chain? CreateChain();
}
