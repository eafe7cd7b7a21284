/*
 * Registers the file system, signer, chain provider and certificate validator as singletons, so a
 * single call wires up both signing and validation.
 */
using System.IO.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using UiPath.Connected.Package.Api.JsonSigning.Validation;

namespace UiPath.Connected.Package.Api.JsonSigning.IoC;

public static class SigningServiceCollectionExtensions
{
    public static void AddSigning(this ServiceCollection services, bool ignoreRevocationUnknown = false, bool offline = false)
    {
        services.AddSingleton<IFileSystem, FileSystem>();
        services.AddSingleton<IJsonSigner, JsonSigner>();
        // A factory is used so that both revocation flags reach the provider's constructor; they
        // then apply to every chain the provider creates.
        services.AddSingleton<ICertificateChainProvider>(_ => new CertificateChainProvider(ignoreRevocationUnknown, offline));
        services.AddSingleton<ICertificateValidator, CertificateValidator>();
    }
}
