/*
 * Shared constants: file extensions marking kinds of patch entries (patch, delete, overwrite,
 * new), and the file name of an external compression executable.
 */
namespace UiPath.Connected.Package.Api.Patching.Utils;

#pragma warning disable SA1311
internal static class Constants
{
    public const string PatchFileExtension = ".patch";
    public const string DeleteFileExtension = ".delete";
    public const string OverwriteFileExtension = ".overwrite";
    public const string NewFileExtension = ".new";
    public const string CabCompressPath = "UiPath.Tools.CabCompress.exe";
}
#pragma warning restore SA1311
