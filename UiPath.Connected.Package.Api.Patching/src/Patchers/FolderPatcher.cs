/*
 * Creates and applies patches for whole directory trees, one file at a time, in parallel. Creation
 * walks v1 and pairs each file with its v2 counterpart case-insensitively. It asks the finder for
 * a patcher by extension, which writes into the patch folder, and then writes .new entries for v2
 * files that have no v1 file. Applying walks the v1 files, resolves each output path through the
 * casing recorded in the patch folder, and then applies every .new patch. The file system, finder
 * and options are shared across all parallel iterations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Abstractions;
using System.Threading.Tasks;


namespace UiPath.Connected.Package.Api.Patching.Patchers
{
    public class FolderPatcher : IFolderPatcher
    {
        private readonly IFileSystem _fileSystem;
        private readonly ParallelOptions _parallelOptions;
        private readonly PatchingOptions _patchingOptions;
        private readonly IPatcherFinder _patcherFinder;

        public FolderPatcher(IFileSystem fileSystem, IPatcherFinder patcherFinder, PatchingOptions patchingOptions)
        {
            _fileSystem = fileSystem;
            _patcherFinder = patcherFinder;
            _patchingOptions = patchingOptions;

            // A value of -1 means no limit on concurrent iterations.
            _parallelOptions = new ParallelOptions() { MaxDegreeOfParallelism = patchingOptions.MaxDegreeOfParallelism };
        }

        public void ApplyDirectoryPatch(string v1FilesDir, string v2FilesDir, string patchFilesDir)
        {
            // The lookup is built before the loops start, so each v1 path can take the exact
            // casing that the patch folder recorded for it.
            var patchCasingLookup = BuildPatchCasingLookup(patchFilesDir);

            //Apply v1 patches because v1 is always smaller
            Parallel.ForEach(_fileSystem.DirectoryInfo.New(v1FilesDir).EnumerateFiles("*", SearchOption.AllDirectories), _parallelOptions, v1FileSystemEntry =>
            {
                var v1FileRelPath = _fileSystem.Path.GetRelativePath(v1FilesDir, v1FileSystemEntry.FullName);

                // Example: v1 has lib\A.dll and the patch folder holds Lib\a.dll.patch. The lookup
                // returns Lib\a.dll, which becomes the v2 output path. With no entry, the v1
                // casing is kept.
                var v2RelPath = patchCasingLookup.TryGetValue(v1FileRelPath, out var patchKey) ? patchKey : v1FileRelPath;

                // The applier is chosen from the relative path's extension only. The full v1 and
                // v2 paths are rebuilt from the roots.
                _patcherFinder.GetApplierForFile(_fileSystem.FileInfo.New(v1FileRelPath), _fileSystem, _patchingOptions).ApplyPatch(_fileSystem.Path.Combine(v1FilesDir, v1FileRelPath), v1FilesDir, patchFilesDir, _fileSystem.Path.Combine(v2FilesDir, v2RelPath), v2FilesDir);
            });

            // Process .new patches (new files)
            Parallel.ForEach(_fileSystem.DirectoryInfo.New(patchFilesDir)
                .EnumerateFiles("*", SearchOption.AllDirectories)
                .Where(f => string.Equals(f.Extension, ".new", StringComparison.OrdinalIgnoreCase)), 
                _parallelOptions, patchFileSystemEntry =>
            {
                // Passing null to ChangeExtension strips only the trailing .new, so bin\x.json.new
                // becomes bin\x.json.
                var v1FileRelPath = Path.ChangeExtension(_fileSystem.Path.GetRelativePath(patchFilesDir, patchFileSystemEntry.FullName), null);

                // The v1 file usually does not exist for these entries. The applier still finds
                // the .new patch under the same relative path and copies it into v2.
                _patcherFinder.GetApplierForFile(_fileSystem.FileInfo.New(v1FileRelPath), _fileSystem, _patchingOptions).ApplyPatch(_fileSystem.Path.Combine(v1FilesDir, v1FileRelPath), v1FilesDir, patchFilesDir, _fileSystem.Path.Combine(v2FilesDir, v1FileRelPath), v2FilesDir);
            });
        }

        public void CreateDirectoryPatch(string v1FilesDir, string v2FilesDir, string patchFilesDir, IEnumerable<string> excludeFileNames = null)
        {
            // Making the roots absolute keeps GetRelativePath consistent with the absolute paths
            // that the directory enumeration returns.
            v1FilesDir = _fileSystem.Path.GetFullPath(v1FilesDir);
            v2FilesDir = _fileSystem.Path.GetFullPath(v2FilesDir);
            patchFilesDir = _fileSystem.Path.GetFullPath(patchFilesDir);
            excludeFileNames = excludeFileNames ?? Enumerable.Empty<string>();

            // Build a case-insensitive lookup for v2 relative paths so that files
            // whose only difference is casing are found during the v1->v2 walk.
            var v2RelPathLookup = _fileSystem.Directory.EnumerateFiles(v2FilesDir, "*", SearchOption.AllDirectories)
                .ToDictionary(f => _fileSystem.Path.GetRelativePath(v2FilesDir, f), f => _fileSystem.Path.GetRelativePath(v2FilesDir, f), StringComparer.OrdinalIgnoreCase);

            //For each file in v1 find the corresponding file in v2
            Parallel.ForEach(_fileSystem.Directory.EnumerateFiles(v1FilesDir, "*", SearchOption.AllDirectories).Where(f => !excludeFileNames.Contains(Path.GetFileName(f), StringComparer.OrdinalIgnoreCase)),
                _parallelOptions, v1FilePath =>
            {
                var v1FileInfo = _fileSystem.FileInfo.New(v1FilePath);
                var v1FileRelPath = _fileSystem.Path.GetRelativePath(v1FilesDir, v1FileInfo.FullName);
                var v2FileRelPath = v2RelPathLookup.TryGetValue(v1FileRelPath, out var rel) ? rel : v1FileRelPath;
                var v2FilePath = _fileSystem.Path.Combine(v2FilesDir, v2FileRelPath);
                var patcher = _patcherFinder.GetPatcherForFile(v1FileInfo, _fileSystem, _patchingOptions);
                var patch = patcher?.CreatePatch(v1FilePath, v1FilesDir, v2FilePath, v2FilesDir, patchFilesDir);

                if (string.IsNullOrEmpty(patch))
                {
                    // No patch was produced (e.g. returned empty string for equal files).
                    // If the path casing differs, still copy the v2 version using its v2 casing.
                    if (!string.Equals(v1FileRelPath, v2FileRelPath, StringComparison.Ordinal))
                    {
                        // Example: v1 has app.Config and v2 has app.config with equal bytes. No
                        // patch is produced, so an .overwrite stored under app.config carries the
                        // v2 casing.
                        new GenericFilePatcher(_fileSystem).CreateOverwrite(patchFilesDir, v2FilePath, v2FileRelPath);
                    }
                }
            });

            //Find new files not in v1
            Parallel.ForEach(_fileSystem.Directory.EnumerateFiles(v2FilesDir, "*", SearchOption.AllDirectories).Where(v2File =>
            {
                // Presence is decided by File.Exists. On a case-insensitive file system, a v2 file
                // whose v1 counterpart differs only by case counts as existing and gets no .new.
                var v1FileRelPath = _fileSystem.Path.GetRelativePath(v2FilesDir, v2File);
                var v1FilePath = _fileSystem.Path.Combine(v1FilesDir, v1FileRelPath);
                return !_fileSystem.File.Exists(v1FilePath);
            }),
                _parallelOptions, v2File =>
            {
                var v2FileRelPath = _fileSystem.Path.GetRelativePath(v2FilesDir, v2File);
                new GenericFilePatcher(_fileSystem).CreateNew(patchFilesDir, v2File, v2FileRelPath);
            });
        }

        /// <summary>
        /// Recursively walks the patch directory and builds a case-insensitive lookup
        /// that maps the target file's relative path (without the patch extension)
        /// to its exact casing as committed in the patch.
        /// </summary>
        private Dictionary<string, string> BuildPatchCasingLookup(string patchFilesDir)
        {
            var lookup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // A missing patch folder gives an empty lookup, so every file keeps its v1 casing.
            if (!_fileSystem.Directory.Exists(patchFilesDir))
                return lookup;

            var patchExtensions = new[] { ".patch", ".overwrite", ".delete", ".new" };

            foreach (var patchFile in _fileSystem.Directory.EnumerateFiles(patchFilesDir, "*", SearchOption.AllDirectories))
            {
                var relPath = _fileSystem.Path.GetRelativePath(patchFilesDir, patchFile);

                foreach (var ext in patchExtensions)
                {
                    // Only the first matching suffix is stripped, so a\b.dll.patch maps to
                    // a\b.dll. Files with other suffixes are ignored, and a later entry differing
                    // only by case replaces an earlier one.
                    if (relPath.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                    {
                        var targetRelPath = relPath.Substring(0, relPath.Length - ext.Length);
                        lookup[targetRelPath] = targetRelPath;
                        break;
                    }
                }
            }

            return lookup;
        }
    }
}
