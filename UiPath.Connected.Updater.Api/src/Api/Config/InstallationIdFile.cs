/*
 * Reads, validates and writes the single-id JSON file used by the id stores. Reading turns a
 * missing, malformed or unusable file into null rather than an error. CreateOrAdopt builds on
 * both: it keeps a usable existing id, otherwise writes its candidate without overwriting, and if
 * that write fails while another writer's id is now readable, it returns that id. Provisioned then
 * labels the outcome by comparing the winning id with the one this caller generated.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization.Json;
using UiPath.Connected.Updater.Api.FileSystem;

namespace UiPath.Connected.Updater.Api.Config
{
    /// <summary>
    /// Reads and writes the JSON file that holds an installation id.
    /// </summary>
    internal static class InstallationIdFile
    {
        public const string FileName = "installation.json";

        /// <summary>
        /// Usable means a parseable GUID other than Guid.Empty; null and non-GUID text fail.
        /// </summary>
        public static bool IsUsableId(string? id) =>
            id is not null && Guid.TryParse(id, out var parsed) && parsed != Guid.Empty;

        /// <summary>
        /// Compares parsed GUIDs, so case or hyphen formatting differences still match; an
        /// unparseable side gives false.
        /// </summary>
        public static bool SameId(string left, string right) =>
            Guid.TryParse(left, out var leftId) && Guid.TryParse(right, out var rightId) && leftId == rightId;

        public static string? TryReadUsableId(IFileSystemAbstraction fileSystem, string path)
        {
            try
            {
                if (!fileSystem.File.Exists(path))
                    return null;

                using var stream = fileSystem.File.OpenRead(path);
                var id = (new DataContractJsonSerializer(typeof(LegacyInstallationId)).ReadObject(stream) as LegacyInstallationId)?.InstallationId;
                return IsUsableId(id) ? id : null;
            }
            catch (Exception ex)
            {
                // Any failure, including malformed JSON or a denied read, is logged and reported
                // as no id.
                Trace.TraceWarning("Ignoring unreadable installation id file " + path + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Writes the id to a temporary file and moves it into place when the file system supports
        /// moves; otherwise writes the target directly.
        /// </summary>
        public static void WriteAtomically(IFileSystemAbstraction fileSystem, string path, string installationId, bool overwrite)
        {
            fileSystem.Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Without move support the target is written in place; CreateNew makes a non-overwrite
            // write throw IOException when the file exists.
            if (fileSystem is not IFileMetadataOperations metadata)
            {
                WriteJson(fileSystem, path, installationId, overwrite ? FileMode.Create : FileMode.CreateNew);
                return;
            }

            var tempPath = path + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                WriteJson(fileSystem, tempPath, installationId, FileMode.CreateNew);
                metadata.MoveFile(tempPath, path, overwrite);
            }
            finally
            {
                // Cleans up the temp file when the write or the move threw; after a successful
                // move it is gone.
                if (fileSystem.File.Exists(tempPath))
                    fileSystem.File.Delete(tempPath);
            }
        }

        /// <summary>
        /// Returns the usable id already at <paramref name="path"/>, or writes <paramref name="installationId"/>
        /// there. If another writer created the file first, its id is adopted.
        /// </summary>
        public static string CreateOrAdopt(IFileSystemAbstraction fileSystem, string path, string installationId)
        {
            var existing = TryReadUsableId(fileSystem, path);
            if (existing is not null)
                return existing;

            // An unusable file would block the non-overwrite write, so it is deleted first.
            if (fileSystem.File.Exists(path))
                fileSystem.File.Delete(path);

            try
            {
                WriteAtomically(fileSystem, path, installationId, overwrite: false);
                return installationId;
            }
            catch (IOException ex)
            {
                // The IOException may come from another writer creating the file in between; its
                // usable id is adopted, otherwise the error propagates.
                var concurrent = TryReadUsableId(fileSystem, path);
                if (concurrent is null)
                    throw;

                Trace.TraceWarning($"Kept the concurrently created {path} ({concurrent}): {ex.Message}");
                return concurrent;
            }
        }

        /// <summary>
        /// Equal ids mean this caller's fresh id won (Regenerated); otherwise another writer's id
        /// was adopted and labelled CurrentHostnameLegacy.
        /// </summary>
        public static InstallationIdResolution Provisioned(string winner, string fresh) =>
            SameId(winner, fresh)
                ? new InstallationIdResolution(fresh, InstallationIdSource.Regenerated, conflict: false)
                : new InstallationIdResolution(winner, InstallationIdSource.CurrentHostnameLegacy, conflict: false);

        private static void WriteJson(IFileSystemAbstraction fileSystem, string path, string installationId, FileMode mode)
        {
            using var stream = fileSystem.File.Open(path, mode);
            new DataContractJsonSerializer(typeof(LegacyInstallationId))
                .WriteObject(stream, new LegacyInstallationId { InstallationId = installationId });
        }
    }
}
