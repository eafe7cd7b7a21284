/*
 * Strips all trailing backslashes and slashes: "a/b\/" becomes "a/b".
 */
namespace UiPath.Connected.Updater.Shared.Extensions;

static class StringExtensions
{
    public static string TrimTrailSlash(this string value)
        => value.TrimEnd('\\', '/');
}
