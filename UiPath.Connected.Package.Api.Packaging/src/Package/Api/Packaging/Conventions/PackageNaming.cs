/*
 * Builds package, install-module, patch and patch-metadata file names by joining the Vendor
 * prefix, package name and version parts with dots, then adding an extension chosen from the
 * compression format. Patch archive and metadata names share one root, so they differ only in
 * extension: package "Core", version "2.0", base "1.0" with Zip gives
 * Vendor.Core.Patch.2.0_1.0.zip and Vendor.Core.Patch.2.0_1.0.json. Inputs are not checked, so
 * dots or underscores inside them pass into the name unchanged.
 */
using UiPath.Connected.Package.Api.Patching.Compression;

namespace UiPath.Connected.Package.Api.Packaging.Conventions;

/// <summary>
/// Produces canonical package file names according to the vendor naming convention:
/// <c>{Vendor}.{PackageName}.[InstallModule.]{Version}.{ext}</c>
/// for packages and
/// <c>{Vendor}.{PackageName}.Patch.{NewVersion}_{BaseVersion}.{ext}</c>
/// for patches.
/// </summary>
public static class PackageNaming
{
    private const string Vendor = "UiPath.Connected";

    /// <summary>
    /// Only TarLZip and Zip map to an extension; any other format throws NotSupportedException,
    /// which every archive-name method passes on, while the metadata name never calls this.
    /// </summary>
    public static string GetPackageExtension(CompressionFormat compression) => compression switch
    {
        CompressionFormat.TarLZip => "tar.lz",
        CompressionFormat.Zip => "zip",
        _ => throw new NotSupportedException($"Compression format '{compression}' is not supported.")
    };

    public static string GetDefaultPackageFileName(string packageName, string version, CompressionFormat compression)
        => $"{Vendor}.{packageName}.{version}.{GetPackageExtension(compression)}";

    public static string GetDefaultInstallPackageFileName(string packageName, string version, CompressionFormat compression)
        => $"{Vendor}.{packageName}.InstallModule.{version}.{GetPackageExtension(compression)}";

    public static string GetDefaultPatchFileName(string packageName, string version, string baseVersion, CompressionFormat compression)
        => GetDefaultPatchRootFileName(packageName, version, baseVersion) + "." + GetPackageExtension(compression);

    public static string GetDefaultPatchMetadataFileName(string packageName, string version, string baseVersion)
        => GetDefaultPatchRootFileName(packageName, version, baseVersion) + ".json";

    private static string GetDefaultPatchRootFileName(string packageName, string version, string baseVersion)
        => $"{Vendor}.{packageName}.Patch.{version}_{baseVersion}";
}
