/*
 * Registers the signing services as singletons. The chain provider is built by a factory because
 * its two flags come from this method's arguments, while JsonSigner and CertificateValidator get
 * their dependencies from the container.
 */
using Microsoft.Extensions.DependencyInjection;
using System.IO.Abstractions;
using UiPath.Connected.Package.Api.JsonSigning.Validation;

namespace UiPath.Connected.Package.Api.JsonSigning.IoC
{
    public static class SigningServiceCollectionExtensions
    {
        public static void AddSigning(this ServiceCollection services, bool ignoreRevocationUnknown = false, bool offline = false)
        {
            services.AddSingleton<IFileSystem, FileSystem>();
            services.AddSingleton<IJsonSigner, JsonSigner>();
            services.AddSingleton<ICertificateChainProvider>(_ =>
                new CertificateChainProvider(ignoreRevocationUnknown, offline));
            services.AddSingleton<ICertificateValidator, CertificateValidator>();
        }
    }
}
