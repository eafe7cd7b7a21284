/*
 * Exposes ProductPrefix as one compile-time string constant shared across the library.
 */
namespace UiPath.Connected.Package.Api.Packaging;

public class Constants
{
    public const string ProductPrefix = "UiPath.Connected";
}
