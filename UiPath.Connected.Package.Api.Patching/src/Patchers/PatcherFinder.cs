/*
 * Chooses a patcher by file extension: .exe, .dll, .pdb and .nupkg get a BinaryFilePatcher, and
 * anything else gets a GenericFilePatcher. Creation and application use the same table.
 */
using System.IO.Abstractions;

namespace UiPath.Connected.Package.Api.Patching.Patchers
{
    public class PatcherFinder : IPatcherFinder
    {
        /// <summary>
        /// Matching is case-sensitive, so .DLL gets the generic patcher. A new instance is returned
        /// on every call.
        /// </summary>
        public IFilePatcher GetPatcherForFile(IFileInfo inputFile, IFileSystem fs, PatchingOptions options) => inputFile.Extension switch
        {
            ".exe" => new BinaryFilePatcher(fs, options),
            ".dll" => new BinaryFilePatcher(fs, options),
            ".pdb" => new BinaryFilePatcher(fs, options),
            ".nupkg" => new BinaryFilePatcher(fs, options),
            _ => new GenericFilePatcher(fs)
        };

        public IFilePatcher GetApplierForFile(IFileInfo outputFile, IFileSystem fs, PatchingOptions options) => outputFile.Extension switch
        {
            ".exe" => new BinaryFilePatcher(fs, options),
            ".dll" => new BinaryFilePatcher(fs, options),
            ".pdb" => new BinaryFilePatcher(fs, options),
            ".nupkg" => new BinaryFilePatcher(fs, options),
            _ => new GenericFilePatcher(fs)
        };
    }
}
