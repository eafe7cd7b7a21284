/*
 * Patches binary files with bsdiff deltas and falls back to the inherited whole-file handling for
 * overwrite, new and delete. To create a patch, it writes a .patch delta only when both versions
 * exist and the new one is larger than PatchableFileMinSize. A delta larger than
 * PatchSizeThreshold times the new file's size is thrown away in favor of the generic patch. To
 * apply a patch, it finds one by the v1 and then the v2 relative path, runs .patch files through
 * BinaryPatch.Apply against the old file, and sends any other kind to the generic copy logic.
 */
using BsDiff;
using System;
using System.IO;
using System.IO.Abstractions;

namespace UiPath.Connected.Package.Api.Patching.Patchers
{
    public class BinaryFilePatcher : GenericFilePatcher, IFilePatcher
    {
        private readonly PatchingOptions _patchingOptions;

        public BinaryFilePatcher(IFileSystem fileSystem, PatchingOptions patchingOptions) : base(fileSystem)
        {
            _patchingOptions = patchingOptions;
        }


        public override void ApplyPatch(string v1FilePath, string v1TempFolderPath, string patchFolder, string v2FilePath, string v2TempFolderPath)
        {
            var v1FileRelPath = _fileSystem.Path.GetRelativePath(v1TempFolderPath, v1FilePath);
            var v2FileRelPath = _fileSystem.Path.GetRelativePath(v2TempFolderPath, v2FilePath);

            // The v2 relative path is tried second because FolderPatcher may give v2 a different
            // casing, taken from the patch folder. With neither found, the v1 file is copied to v2
            // unchanged.
            if (FindPatchFile(v1FileRelPath, patchFolder, out var patchFilePath) == false
                && FindPatchFile(v2FileRelPath, patchFolder, out patchFilePath) == false)
            {
                KeepOriginalFile(v1FilePath, v2FilePath);
                return;
            }

            var patchFileInfo = _fileSystem.FileInfo.New(patchFilePath);

            if (patchFileInfo.Extension == ".patch")
            {
                ApplyBinaryPatch(v1FilePath, patchFileInfo.FullName, v2FilePath);
                return;
            }

            ApplyNonCompressedOrDeletePatch(patchFileInfo, v2FilePath);
        }

        protected void ApplyBinaryPatch(string oldFilePath, string patchFilePath, string newFilePath)
        {
            _fileSystem.Directory.CreateDirectory(_fileSystem.Path.GetDirectoryName(newFilePath));

            using (var input = _fileSystem.FileStream.New(oldFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var output = _fileSystem.FileStream.New(newFilePath, FileMode.Create))
            {
                // BinaryPatch.Apply takes a factory rather than an open patch stream, so it can
                // open the patch file itself, possibly more than once. Each open is read-only and
                // allows shared reads.
                BinaryPatch.Apply(input, () => _fileSystem.FileStream.New(patchFilePath, FileMode.Open, FileAccess.Read, FileShare.Read), output);
            }
        }

        public override string CreatePatch(string v1FilePath, string v1TempFolder, string v2FilePath, string v2TempFolder, string patchFolder)
        {
            try
            {
                var v1FileInfo = _fileSystem.FileInfo.New(v1FilePath);
                var v2FileInfo = _fileSystem.FileInfo.New(v2FilePath);
                // Example with the default of 32768: a v2 file of exactly 32768 bytes takes the
                // generic path, while a 32769-byte file is diffed.
                if (v1FileInfo.Exists && v2FileInfo.Exists && v2FileInfo.Length > _patchingOptions.PatchableFileMinSize)
                {
                    return CreateBinaryPatch(v1FilePath, v1TempFolder, v2FilePath, v2TempFolder, patchFolder);
                }

                return CreateNonCompressedOrDeletePatch(v1FilePath, v1TempFolder, v2FilePath, v2TempFolder, patchFolder);
            }
            catch (FileNotFoundException e)
            {
                Console.WriteLine($"Could not create patch for file {v1FilePath} : {e}");
                // A FileNotFoundException here can come from the generic path when neither version
                // exists. With PermitOverride set, a full copy of v2 is stored instead of failing.
                if (_patchingOptions.PermitOverride)
                {
                    Console.WriteLine("Falling back to .overwrite");
                    var v2FileRelPath = _fileSystem.Path.GetRelativePath(v2TempFolder, v2FilePath);
                    return CreateOverwrite(patchFolder, v2FilePath, v2FileRelPath);
                }
                else
                {
                    throw;
                }

            }
        }

        protected string CreateBinaryPatch(string v1FilePath, string v1TempFolder, string v2FilePath, string v2TempFolder, string patchFolder)
        {
            var v2FileRelPath = _fileSystem.Path.GetRelativePath(v2TempFolder, v2FilePath);
            var patchPath = _fileSystem.Path.Combine(patchFolder, v2FileRelPath + ".patch");
            _fileSystem.Directory.CreateDirectory(_fileSystem.Path.GetDirectoryName(patchPath));
            using (var output = _fileSystem.FileStream.New(patchPath, FileMode.Create))
            {
                // Both versions are read fully into memory before diffing.
                BinaryPatch.Create(_fileSystem.File.ReadAllBytes(v1FilePath), _fileSystem.File.ReadAllBytes(v2FilePath), output);
            }
            var v2SizeInBytes = _fileSystem.FileInfo.New(v2FilePath);
            var patchSizeInBytes = _fileSystem.FileInfo.New(patchPath);
            // Example with threshold 0.3 and a 100000-byte v2 file: a delta over 30000 bytes is
            // deleted and replaced by an .overwrite, or by an empty result when the contents
            // match.
            if (patchSizeInBytes.Length > v2SizeInBytes.Length * _patchingOptions.PatchSizeThreshold)
            {
                _fileSystem.File.Delete(patchPath);
                return CreateNonCompressedOrDeletePatch(v1FilePath, v1TempFolder, v2FilePath, v2TempFolder, patchFolder);
            }

            return patchPath;
        }
    }
}
