/*
 * Implements whole-file patching. A patch is a copy of the new file named with .overwrite
 * (changed) or .new (added), or an empty .delete marker (removed). It is stored under the patch
 * folder at the file's relative path plus that suffix. Creation compares the two versions by
 * SHA-256 and returns the patch path, or an empty string when they match. Applying finds a patch
 * by the v1 and then the v2 relative path and copies its payload into v2; with no patch, the v1
 * file is copied across. BinaryFilePatcher reuses these protected helpers.
 */
using System;
using System.IO;
using System.IO.Abstractions;
using System.Security.Cryptography;
using UiPath.Connected.Package.Api.Patching.Utils;

namespace UiPath.Connected.Package.Api.Patching.Patchers
{
    public class GenericFilePatcher : IFilePatcher
    {
        protected readonly IFileSystem _fileSystem;

        public GenericFilePatcher(IFileSystem fileSystem)
        {
            _fileSystem = fileSystem;
        }

        /// <summary>
        /// Will apply previously created patch to the specified file. Generic file patcher will only support .overwrite, .new and .delete patches
        /// </summary>
        public virtual void ApplyPatch(string v1FilePath, string v1TempFolderPath, string patchFolder, string v2FilePath, string v2TempFolderPath)
        {
            var v1FileRelPath = _fileSystem.Path.GetRelativePath(v1TempFolderPath, v1FilePath);
            var v2FileRelPath = _fileSystem.Path.GetRelativePath(v2TempFolderPath, v2FilePath);

            if (FindPatchFile(v1FileRelPath, patchFolder, out var patchFilePath) == false
                && FindPatchFile(v2FileRelPath, patchFolder, out patchFilePath) == false)
            {
                KeepOriginalFile(v1FilePath, v2FilePath);
                return;
            }

            var patchFileInfo = _fileSystem.FileInfo.New(patchFilePath);

            ApplyNonCompressedOrDeletePatch(patchFileInfo, v2FilePath);
        }

        protected void ApplyNonCompressedOrDeletePatch(IFileInfo patchFileInfo, string v2FilePath)
        {
            var extension = patchFileInfo.Extension;
            // Extensions are matched exactly, which fits the lower-case suffixes that the Create
            // methods write.
            if (extension is ".overwrite" or ".new")
            {
                _fileSystem.Directory.CreateDirectory(_fileSystem.Path.GetDirectoryName(v2FilePath));
                _fileSystem.File.Copy(patchFileInfo.FullName, v2FilePath, true);
            }
            else if (extension == ".delete")
            {
                // Nothing is written for .delete, so the file stays absent from v2 unless
                // something else places it there.
                return;
            }
        }

        protected void KeepOriginalFile(string v1FilePath, string v2FilePath)
        {
            // When the v1 file is missing, nothing is copied.
            if (_fileSystem.File.Exists(v1FilePath))
            {
                _fileSystem.Directory.CreateDirectory(_fileSystem.Path.GetDirectoryName(v2FilePath));
                _fileSystem.File.Copy(v1FilePath, v2FilePath, true);
            }
        }

        /// <summary>
        /// Will create patch for the specified file. Generic file patcher will create .overwrite patch
        /// </summary>
        public virtual string CreatePatch(string v1FilePath, string v1TempFolder, string v2FilePath, string v2TempFolder, string patchFolder)
        {
            return CreateNonCompressedOrDeletePatch(v1FilePath, v1TempFolder, v2FilePath, v2TempFolder, patchFolder);
        }


        protected string CreateNonCompressedOrDeletePatch(string v1FilePath, string v1TempFolder, string v2FilePath, string v2TempFolder, string patchFolder)
        {
            var v1FileRelPath = _fileSystem.Path.GetRelativePath(v1TempFolder, v1FilePath);
            var v2FileRelPath = _fileSystem.Path.GetRelativePath(v2TempFolder, v2FilePath);

            // Outcomes: both exist and differ gives .overwrite; both are equal gives an empty
            // string; only v2 gives .new; only v1 gives .delete (keyed by the v1 path); neither
            // throws.
            if (_fileSystem.File.Exists(v2FilePath))
            {
                if (_fileSystem.File.Exists(v1FilePath))
                {
                    if (FilesAreEqual(v1FilePath, v2FilePath) == false)
                        return CreateOverwrite(patchFolder, v2FilePath, v2FileRelPath);

                    // An empty string means no patch was needed, and FolderPatcher checks for it.
                    return String.Empty;
                }

                return CreateNew(patchFolder, v2FilePath, v2FileRelPath);
            }

            if (_fileSystem.File.Exists(v1FilePath))
                return CreateDelete(patchFolder, v1FileRelPath);

            throw new FileNotFoundException("Both v1 and v2 files are missing");
        }

        public string CreateOverwrite(string patchFilesDir, string v2FilePath, string v2FileRelPath)
        {
            var targetPatchFilePath = _fileSystem.Path.Combine(patchFilesDir, v2FileRelPath + ".overwrite");
            _fileSystem.Directory.CreateDirectory(_fileSystem.Path.GetDirectoryName(targetPatchFilePath));
            _fileSystem.File.Copy(v2FilePath, targetPatchFilePath, true);
            return targetPatchFilePath;
        }

        public string CreateNew(string patchFilesDir, string v2FilePath, string v2FileRelPath)
        {
            var targetPatchFilePath = _fileSystem.Path.Combine(patchFilesDir, v2FileRelPath + ".new");
            _fileSystem.Directory.CreateDirectory(_fileSystem.Path.GetDirectoryName(targetPatchFilePath));
            _fileSystem.File.Copy(v2FilePath, targetPatchFilePath, true);
            return targetPatchFilePath;
        }

        protected string CreateDelete(string patchFilesDir, string v1FileRelPath)
        {
            var targetPatchFilePath = _fileSystem.Path.Combine(patchFilesDir, v1FileRelPath + ".delete");

            _fileSystem.Directory.CreateDirectory(_fileSystem.Path.GetDirectoryName(targetPatchFilePath));
            // The marker has zero length. Close releases the handle right away.
            _fileSystem.File.Create(targetPatchFilePath).Close();

            return targetPatchFilePath;
        }

        /// <summary>
        /// Suffixes are tried in the order .patch, .overwrite, .delete, .new, and the first
        /// existing one wins; if both x.dll.patch and x.dll.new exist, .patch is returned. On
        /// failure the out value is empty.
        /// </summary>
        protected bool FindPatchFile(string v1FileRelPath, string patchFileDir, out string patchFilePath)
        {
            var searchFile = _fileSystem.Path.Combine(patchFileDir, v1FileRelPath);
            if (_fileSystem.File.Exists(searchFile + ".patch"))
            {
                patchFilePath = searchFile + ".patch";
                return true;
            }

            if (_fileSystem.File.Exists(searchFile + ".overwrite"))
            {
                patchFilePath = searchFile + ".overwrite";
                return true;
            }

            if (_fileSystem.File.Exists(searchFile + ".delete"))
            {
                patchFilePath = searchFile + ".delete";
                return true;
            }

            if (_fileSystem.File.Exists(searchFile + ".new"))
            {
                patchFilePath = searchFile + ".new";
                return true;
            }

            patchFilePath = String.Empty;
            return false;
        }

        protected bool FilesAreEqual(string v1FilePath, string v2FilePath)
        {
            // A missing file counts as different rather than failing the hash.
            if (_fileSystem.File.Exists(v1FilePath) == false || _fileSystem.File.Exists(v2FilePath) == false)
                return false;

            string hash1 = Helpers.ComputeFileHash(_fileSystem, v1FilePath);
            string hash2 = Helpers.ComputeFileHash(_fileSystem, v2FilePath);

            // Both hashes come from ToHexString as uppercase text, so the case-insensitive
            // comparison agrees with an exact one.
            return String.Equals(hash1, hash2, StringComparison.OrdinalIgnoreCase);
        }
    }
}
