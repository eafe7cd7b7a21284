namespace UiPath.Connected.Package.Api.Packaging.Manifest.Data;

/// <summary>
/// The contents.json of a package: every payload file, relative to the Files folder, with its SHA-256 hash.
/// </summary>
public class PackageManifest : BaseManifest
{
    public List<PackageFile> Files { get; set; } = new();
}

/// <param name="RelativePath">Path under Files, with '/' separators.</param>
/// <param name="Hash">Upper-case hex SHA-256, as <see cref="IFileHash"/> gives it.</param>
public record PackageFile(string RelativePath, string Hash);
