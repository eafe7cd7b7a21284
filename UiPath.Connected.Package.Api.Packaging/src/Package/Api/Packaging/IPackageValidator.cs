/*
 * Contract for checking an installation payload directory and an unpacked package.
 */
namespace UiPath.Connected.Package.Api.Packaging;

public interface IPackageValidator
{
    void ValidateInstallationPackagePayload(string payloadDir, ICollection<string> supportedPackages);

    bool ValidateUncompressedPackage(string unzipDir, CancellationToken cancellationToken = default);
}
