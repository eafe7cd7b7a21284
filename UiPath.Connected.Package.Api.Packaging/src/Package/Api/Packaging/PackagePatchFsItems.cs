/*
 * Fixes the working-folder layout PatchBuilder uses under one root temp folder: v1/Content and
 * v2/Content for the two unpacked packages, and Patch/Content plus Patch/metadata.json for the
 * patch. Creating a patch compresses the whole Patch folder, and applying one unpacks an archive
 * back into it, so metadata.json sits at MetadataFilePath either way.
 */
using System.IO.Abstractions;
using UiPath.Connected.Package.Api.Patching.Extensions;

namespace UiPath.Connected.Package.Api.Packaging;

internal class PackagePatchFsItems
{
    private const string FilesFolderName = "Content";
    private const string MetadataFileName = "metadata.json";

    public string V1TempFolder { get; private set; }
    public string V2TempFolder { get; private set; }

    public string V1FilesFolder { get; private set; }
    public string V2FilesFolder { get; private set; }

    public string PatchFolder { get; private set; }
    public string FilesPatchFolder { get; private set; }

    public string MetadataFilePath { get; private set; }

    public PackagePatchFsItems(IFileSystem fileSystem, string rootTempFolder, string v1CabFileName, string v2CabFileName)
    {
        // Parents come first, since each Content path is combined onto the parent path returned
        // here.
        V1TempFolder = fileSystem.CombineCreateDirectory(rootTempFolder, $"v1");
        V2TempFolder = fileSystem.CombineCreateDirectory(rootTempFolder, $"v2");
        PatchFolder = fileSystem.CombineCreateDirectory(rootTempFolder, $"Patch");

        V1FilesFolder = fileSystem.CombineCreateDirectory(V1TempFolder, FilesFolderName);
        V2FilesFolder = fileSystem.CombineCreateDirectory(V2TempFolder, FilesFolderName);
        FilesPatchFolder = fileSystem.CombineCreateDirectory(PatchFolder, FilesFolderName);
        
        // Only the path is built. The file is written by PatchBuilder when creating a patch, or
        // comes out of the patch archive when applying one.
        MetadataFilePath = fileSystem.Path.Combine(PatchFolder, MetadataFileName);
    }
}
