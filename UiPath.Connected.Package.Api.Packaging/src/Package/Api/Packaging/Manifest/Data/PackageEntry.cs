using System.Text.Json.Serialization;

namespace UiPath.Connected.Package.Api.Packaging.Manifest.Data;

/// <summary>
/// Represents a package entry in an environment manifest, identifying a package by its name and its
/// location inside the packages folder of the manifest.
/// </summary>
/// <param name="PackageName">The name of the package.</param>
/// <param name="RelativePath">The relative path of the package file inside the packages folder.</param>
public record PackageEntry(
    [property: JsonPropertyName("packageName")] string PackageName,
    [property: JsonPropertyName("relativePath")] string RelativePath);
