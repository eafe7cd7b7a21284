/*
 * Declares how a patcher is chosen for a file, one lookup for creating patches and one for
 * applying them.
 */
using System.IO.Abstractions;
using UiPath.Connected.Package.Api.Patching.Compression;
using UiPath.Connected.Package.Api.Patching.Patchers;

namespace UiPath.Connected.Package.Api.Patching;

public interface IPatcherFinder
{
    IFilePatcher GetPatcherForFile(IFileInfo inputFile, IFileSystem fs, PatchingOptions options);
    IFilePatcher GetApplierForFile(IFileInfo patchItem, IFileSystem fs, PatchingOptions options);
}
