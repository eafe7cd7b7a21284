/*
 * Data shapes for a patch manifest: a list of files, each with a path and its last write time in
 * UTC.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.IO;
using System.IO.Abstractions;

namespace UiPath.Connected.Package.Api.Patching.Metadata
{
    public class PatchMetadata
    {
        public IEnumerable<FileMetadata> Files { get; set; }
    }

    public class FileMetadata
    {
        public string Path { get; set; }
        public DateTime LastWriteTimeUTC { get; set; }
    }
}
