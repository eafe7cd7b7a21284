using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace UiPath.Connected.InstallDiagnostics
{
    public static class FileSystemHelpers
    {
        /// <summary>
        /// Adds every file under directoryPath with entries rooted at entryName. Explicit directory
        /// entries preserve empty subfolders, and an empty root still gets "entryName/".
        /// </summary>
        public static void AddDirectoryToZip(ZipArchive archive, string directoryPath, string entryName)
        {
            var files = Directory.GetFiles(directoryPath, "*", SearchOption.AllDirectories);
            foreach (var file in files)
            {
                var relativePath = GetRelativePath(directoryPath, file);
                // Zip entry names use '/' as separator.
                var entryNameInArchive = Path.Combine(entryName, relativePath).Replace('\\', '/');
                archive.CreateEntryFromFile(file, entryNameInArchive);
            }
            var dirs = Directory.GetDirectories(directoryPath, "*", SearchOption.AllDirectories);
            foreach (var dir in dirs)
            {
                var relativePath = GetRelativePath(directoryPath, dir);
                var entryNameInArchive = Path.Combine(entryName, relativePath).Replace('\\', '/') + "/";
                archive.CreateEntry(entryNameInArchive);
            }
            // Add root entry if directory is empty
            if (!files.Any() && !dirs.Any())
            {
                archive.CreateEntry(entryName + "/");
            }
        }

        /// <summary>
        /// When toPath lies under fromPath (case-insensitive), this returns the remainder directly.
        /// For example, "C:\a" and "C:\a\b\c.txt" give "b\c.txt". Otherwise it falls back to a
        /// URI-relative path.
        /// </summary>
        public static string GetRelativePath(string fromPath, string toPath)
        {
            // A single trailing separator is forced so that "C:\ab" is not treated as lying under
            // "C:\a".
            fromPath = fromPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (toPath.StartsWith(fromPath, StringComparison.OrdinalIgnoreCase))
                return toPath.Substring(fromPath.Length);

            var fromUri = new Uri(fromPath);
            var toUri = new Uri(toPath);

            if (fromUri.Scheme != toUri.Scheme)
                return toPath;

            var relativeUri = fromUri.MakeRelativeUri(toUri);
            var relativePath = Uri.UnescapeDataString(relativeUri.ToString());

            return relativePath.Replace('/', Path.DirectorySeparatorChar);
        }

        public static string FormatFileSize(long bytes)
        {
            if (bytes < 1024) return $"{bytes} B";
            if (bytes < 1024 * 1024) return $"{bytes / 1024} KB";
            // 1024^3 still fits in int. Each unit truncates, so 1,610,612,736 bytes gives "1 GB".
            if (bytes < 1024 * 1024 * 1024) return $"{bytes / (1024 * 1024)} MB";
            return $"{bytes / (1024 * 1024 * 1024)} GB";
        }

        /// <summary>
        /// Copies the tree with overwrite. Unreadable files and folders are skipped silently, so a
        /// partial copy is possible.
        /// </summary>
        public static void CopyDirectoryRecursively(string sourcePath, string destPath)
        {
            try
            {
                // Create the destination directory if it doesn't exist
                Directory.CreateDirectory(destPath);
                
                // Copy all files in the current directory
                foreach (var file in Directory.GetFiles(sourcePath))
                {
                    try
                    {
                        var fileName = Path.GetFileName(file);
                        var destFile = Path.Combine(destPath, fileName);
                        File.Copy(file, destFile, true);
                    }
                    catch (Exception)
                    {
                        // Skip files that can't be copied
                        continue;
                    }
                }
                
                // Recursively copy all subdirectories
                foreach (var subDir in Directory.GetDirectories(sourcePath))
                {
                    try
                    {
                        var subDirName = Path.GetFileName(subDir);
                        var destSubDir = Path.Combine(destPath, subDirName);
                        CopyDirectoryRecursively(subDir, destSubDir);
                    }
                    catch (Exception)
                    {
                        // Skip directories that can't be copied
                        continue;
                    }
                }
            }
            catch (Exception)
            {
                // Skip directories that can't be accessed
            }
        }

        /// <summary>
        /// Writes directories before files, each sorted by full path, indenting two spaces per
        /// level. An inaccessible directory writes an error line and the listing continues.
        /// </summary>
        public static void WriteDirectoryContents(StreamWriter writer, string directoryPath, int indentLevel)
        {
            try
            {
                var indent = new string(' ', indentLevel * 2);
                
                // Write directories first
                var directories = Directory.GetDirectories(directoryPath)
                    .OrderBy(d => d);
                
                foreach (var dir in directories)
                {
                    var dirName = Path.GetFileName(dir);
                    writer.WriteLine("{0}[DIR]  {1}", indent, dirName);
                    
                    // Recursively write subdirectory contents
                    WriteDirectoryContents(writer, dir, indentLevel + 1);
                }
                
                // Write files
                var files = Directory.GetFiles(directoryPath)
                    .OrderBy(f => f);
                
                foreach (var file in files)
                {
                    try
                    {
                        var fileInfo = new FileInfo(file);
                        var fileName = Path.GetFileName(file);
                        var fileSize = FormatFileSize(fileInfo.Length);
                        var lastModified = fileInfo.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss");
                        
                        writer.WriteLine("{0}[FILE] {1} ({2}) - Modified: {3}", 
                            indent, fileName, fileSize, lastModified);
                    }
                    catch (Exception ex)
                    {
                        writer.WriteLine("{0}[FILE] {1} - Error: {2}", 
                            indent, Path.GetFileName(file), ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                var indent = new string(' ', indentLevel * 2);
                writer.WriteLine("{0}Error accessing directory: {1}", indent, ex.Message);
            }
        }

        /// <summary>
        /// Copies sourcePath's subfolders and top-level files. Excluded subfolder names
        /// (case-insensitive) get an empty folder holding only a files.log listing instead of their
        /// contents.
        /// </summary>
        public static void CopyUiPathFolderWithExclusions(string sourcePath, string destPath, string[] excludedFolders)
        {
            try
            {
                // Create the destination directory if it doesn't exist
                Directory.CreateDirectory(destPath);
                
                // Copy all directories except excluded ones
                foreach (var dir in Directory.GetDirectories(sourcePath))
                {
                    var dirName = Path.GetFileName(dir);
                    var destSubDir = Path.Combine(destPath, dirName);
                    
                    // Check if this directory should be excluded
                    if (excludedFolders.Contains(dirName, StringComparer.OrdinalIgnoreCase))
                    {
                        // Just create an empty directory for excluded folders
                        Directory.CreateDirectory(destSubDir);
                        
                        // Write a listing of the excluded folder's contents instead of copying it
                        CreateFilesLog(Path.Combine(destSubDir, "files.log"), dir);
                    }
                    else
                    {
                        // Recursively copy non-excluded directories
                        CopyDirectoryRecursively(dir, destSubDir);
                    }
                }
                
                // Copy all files in the root directory
                foreach (var file in Directory.GetFiles(sourcePath))
                {
                    try
                    {
                        var fileName = Path.GetFileName(file);
                        var destFile = Path.Combine(destPath, fileName);
                        File.Copy(file, destFile, true);
                    }
                    catch (Exception)
                    {
                        // Skip files that can't be copied
                        continue;
                    }
                }
            }
            catch (Exception)
            {
                // Skip directories that can't be accessed
            }
        }

        private static void CreateFilesLog(string logFilePath, string targetDirectory)
        {
            try
            {
                using (var writer = new StreamWriter(logFilePath))
                {
                    writer.WriteLine("Directory Contents - Generated on {0}", DateTime.Now);
                    writer.WriteLine("Target Directory: {0}", targetDirectory);
                    writer.WriteLine("=".PadRight(80, '='));
                    
                    if (Directory.Exists(targetDirectory))
                    {
                        WriteDirectoryContents(writer, targetDirectory, 0);
                    }
                    else
                    {
                        writer.WriteLine("Directory does not exist: {0}", targetDirectory);
                    }
                }
            }
            catch (Exception ex)
            {
                // If we can't even create the log file, just ignore
            }
        }

        /// <summary>
        /// Copies only the named subfolders of sourcePath. A missing source or missing subfolder
        /// leaves a note file in its place, so the collector layout stays predictable.
        /// </summary>
        public static void CopySpecificSubFolders(string sourcePath, string destPath, string[] subFolderNames, string[] excludedSubsubFolders)
        {
            try
            {
                if (!Directory.Exists(sourcePath))
                {
                    // Create destination with a note that source doesn't exist
                    Directory.CreateDirectory(destPath);
                    File.WriteAllText(Path.Combine(destPath, "source_not_found.txt"), 
                        $"Source directory does not exist: {sourcePath}\nGenerated on: {DateTime.Now}");
                    return;
                }

                // Copy only the specified sub folders
                foreach (var subFolder in subFolderNames)
                {
                    var sourceSubFolder = Path.Combine(sourcePath, subFolder);
                    var destSubFolder = Path.Combine(destPath, subFolder);

                    if (Directory.Exists(sourceSubFolder))
                    {
                        // Copy the sub folder with exclusions for nested folders
                        CopyUiPathFolderWithExclusions(sourceSubFolder, destSubFolder, excludedSubsubFolders);
                    }
                    else
                    {
                        // Create empty directory and note that source doesn't exist
                        Directory.CreateDirectory(destSubFolder);
                        File.WriteAllText(Path.Combine(destSubFolder, "folder_not_found.txt"), 
                            $"Source folder does not exist: {sourceSubFolder}\nGenerated on: {DateTime.Now}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Create destination with error information
                try
                {
                    Directory.CreateDirectory(destPath);
                    File.WriteAllText(Path.Combine(destPath, "copy_error.txt"), 
                        $"Error copying from: {sourcePath}\nError: {ex.Message}\nGenerated on: {DateTime.Now}");
                }
                catch
                {
                    // If we can't even create the error file, just ignore
                }
            }
        }

        /// <summary>
        /// Validates if the provided string is a valid file path, including checking for invalid characters,
        /// rooted paths, valid file names, and existing root directory.
        /// </summary>
        /// <param name="path">The file path to validate</param>
        /// <returns>True if the path is valid</returns>
        public static bool IsValidFilePath(string path)
        {
            try
            {
                // Check for null or whitespace
                if (string.IsNullOrWhiteSpace(path))
                    return false;

                // Check for invalid characters in the path
                if (path.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                    return false;

                // Check if path is rooted (absolute path)
                if (!Path.IsPathRooted(path))
                    return false;

                // Check if the file name part is valid
                var fileName = Path.GetFileName(path);
                if (string.IsNullOrWhiteSpace(fileName) || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                    return false;

                // A path without an extension is rejected, so an output path like "C:\out" is
                // refused.
                if (string.IsNullOrEmpty(Path.GetExtension(path)))
                    return false;

                // Check that the root of the path exists as a directory
                var rootPath = Path.GetPathRoot(path);
                // Only the drive or share root must exist. Intermediate folders are not checked.
                return rootPath != null && Directory.Exists(rootPath);
            }
            catch
            {
                // Any exception means the path is invalid
                return false;
            }
        }
    }
}
