/*
 * Builds a PatchMetadata snapshot by walking every file under a content folder recursively. For
 * each file it records the path relative to that folder and its UTC last write time.
 */
using System.IO;
using System.Linq;
using System.IO.Abstractions;

namespace UiPath.Connected.Package.Api.Patching.Metadata
{
    public static class PatchMetadataBuilder
    {
        public static PatchMetadata Build(IFileSystem fileSystem, string contentPath)
        {
            // ToList builds the list at once, so later changes to the folder do not alter the
            // captured snapshot.
            var metadata = new PatchMetadata
            {
                Files = fileSystem.DirectoryInfo.New(contentPath)
                                  .EnumerateFiles("*", SearchOption.AllDirectories)
                                  .Select(f => new FileMetadata
                                  {
                                      Path = fileSystem.Path.GetRelativePath(contentPath, f.FullName),
                                      LastWriteTimeUTC = f.LastWriteTimeUtc
                                  })
                                  .ToList()
            };

            return metadata;
        }
    }
}
