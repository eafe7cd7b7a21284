/*
 * Contract for items that expose a name and a version.
 */
namespace UiPath.Connected.Package.Api.Packaging.Manifest.Data;

public interface IIdentifiable
{
    public string Name { get; }

    public string Version { get; }
}
