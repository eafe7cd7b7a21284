namespace UiPath.Connected.Package.Api.Packaging.Helpers;

/// <summary>
/// Where an installation package keeps each install module's assemblies, relative to the payload folder.
/// </summary>
public static class InstallationPackageContents
{
    public static string GetPayloadUiAssemblyRelPath(string module) => Path.Combine(module, $"{Constants.ProductPrefix}.{module}.UI.dll");

    public static string GetPayloadActionsAssemblyRelativePath(string module) => Path.Combine(module, $"{Constants.ProductPrefix}.{module}.Actions.dll");
}
