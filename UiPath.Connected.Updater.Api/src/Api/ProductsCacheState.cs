using UiPath.Connected.Updater.Shared;

namespace UiPath.Connected.Updater.Api;

/// <summary>
/// Normalized availability of <c>%ProgramData%\UiPath\Repository\Packages\.metadata\products.json</c>
/// (Windows) or the manifest inside the unpacked-products container (macOS).
/// Carried on every composed <c>get_platform_status</c> response so callers
/// can distinguish "engine produced an empty list" from "no snapshot present".
/// </summary>
public enum ProductsCacheState
{
    /// <summary>Engine produced a status without an explicit products-cache verdict.</summary>
    Unknown,

    /// <summary>File exists and parsed successfully; <c>GetInstalledProducts</c> reflects it.</summary>
    Ok,

    /// <summary>File does not exist (first run, or the engine has not yet been deployed).</summary>
    Missing,

    /// <summary>File exists but could not be parsed; service log has the parser error.</summary>
    Unreadable,
}
