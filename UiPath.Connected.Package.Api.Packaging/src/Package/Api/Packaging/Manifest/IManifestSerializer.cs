/*
 * Contract that converts manifests between JSON text, files and streams; generic overloads return
 * a chosen BaseManifest subtype.
 */
using UiPath.Connected.Package.Api.Packaging.Manifest.Data;

namespace UiPath.Connected.Package.Api.Packaging.Manifest;

public interface IManifestSerializer
{
    BaseManifest FromJson(string manifestJson);

    BaseManifest FromFile(string jsonPath);

    T FromFile<T>(string jsonPath) where T : BaseManifest;

    T FromStream<T>(Stream stream) where T : BaseManifest;

    string ToJson(BaseManifest package);

    void ToFile<T>(T package, string outputPath) where T : BaseManifest;
}
