/*
 * Converts manifests to and from indented JSON, reading and writing files through IFileSystem.
 */
using System.IO.Abstractions;
using System.Text.Json;
using UiPath.Connected.Package.Api.Packaging.Manifest.Data;

namespace UiPath.Connected.Package.Api.Packaging.Manifest;

public class ManifestSerializer : IManifestSerializer
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private readonly IFileSystem _fileSystem;

    public ManifestSerializer(IFileSystem fileSystem)
    {
        _fileSystem = fileSystem;
    }

    /// <summary>
    /// Always deserializes as BaseManifest. The generic overloads cast that result, so asking for a
    /// T that the deserialized object is not throws InvalidCastException.
    /// </summary>
    public BaseManifest FromJson(string manifestJson) => JsonSerializer.Deserialize<BaseManifest>(manifestJson, Options)!;

    public BaseManifest FromFile(string jsonPath) => FromJson(_fileSystem.File.ReadAllText(jsonPath));

    public T FromFile<T>(string jsonPath) where T : BaseManifest => (T)FromFile(jsonPath);

    public T FromStream<T>(Stream stream) where T : BaseManifest => (T)JsonSerializer.Deserialize<BaseManifest>(stream, Options)!;

    public string ToJson(BaseManifest package) => JsonSerializer.Serialize(package, Options);

    /// <summary>
    /// WriteAllText replaces any file already at outputPath.
    /// </summary>
    public void ToFile<T>(T package, string outputPath) where T : BaseManifest => _fileSystem.File.WriteAllText(outputPath, ToJson(package));
}
