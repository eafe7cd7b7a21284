using System;
using System.Diagnostics;
using System.IO;
using UiPath.Connected.Updater.Api.FileSystem;

namespace UiPath.Connected.Updater.Api.Config
{
    /// <summary>
    /// The Windows installation id lives at
    /// <c>&lt;config root&gt;\UiPath\UpdateService\&lt;MachineName&gt;\installation.json</c>.
    /// Reading and writing that path is the whole contract — it is also the file the Robot reads,
    /// so any move of this file would silently fork the shared Connect identity. An unreadable
    /// file is treated as absent and replaced wholesale.
    /// </summary>
    internal sealed class WindowsInstallationIdStore
    {
        private readonly IFileSystemAbstraction _fileSystem;

        public WindowsInstallationIdStore(IFileSystemAbstraction fileSystem, string configRoot, string hostname)
        {
            _fileSystem = fileSystem;
            // The hostname comes from the caller, so a renamed machine resolves a different file.
            CurrentLegacyPath = Path.Combine(configRoot, "UiPath", "UpdateService", hostname, "installation.json");
        }

        public string CurrentLegacyPath { get; }

        public string Resolve() => ResolveDetailed().Id;

        public InstallationIdResolution ResolveDetailed()
        {
            // There is a single source, so a conflict is never reported.
            var id = InstallationIdFile.TryReadUsableId(_fileSystem, CurrentLegacyPath);
            return id is null
                ? new InstallationIdResolution(Guid.Empty.ToString(), InstallationIdSource.None, conflict: false)
                : new InstallationIdResolution(id, InstallationIdSource.CurrentHostnameLegacy, conflict: false);
        }

        /// <summary>
        /// Guarantees the id file exists so the Robot and the Updater keep converging on one
        /// identity. Unusable content is replaced (with a new id); an unwritable directory
        /// degrades to running without a persisted id.
        /// </summary>
        public InstallationIdResolution EnsureExists()
        {
            var resolved = ResolveDetailed();
            if (resolved.Source != InstallationIdSource.None)
                return resolved;

            var fresh = Guid.NewGuid().ToString();
            // Captured before CreateOrAdopt deletes an unusable file.
            var reason = _fileSystem.File.Exists(CurrentLegacyPath) ? "unusable" : "missing";
            try
            {
                // CreateOrAdopt deletes unusable content and writes without overwrite, adopting a
                // concurrent creator's id.
                var id = InstallationIdFile.CreateOrAdopt(_fileSystem, CurrentLegacyPath, fresh);
                var result = InstallationIdFile.Provisioned(id, fresh);
                if (result.Source == InstallationIdSource.Regenerated)
                    Trace.TraceWarning($"Installation id at {CurrentLegacyPath} was {reason}; generated {fresh}.");
                return result;
            }
            catch (Exception ex)
            {
                // A peer may have written the file despite our failure, so read again.
                var resolvedAfterFailure = ResolveDetailed();
                Trace.TraceWarning($"Could not create {CurrentLegacyPath}: {ex.Message}; the installation id resolves to {resolvedAfterFailure.Id}.");
                return resolvedAfterFailure.Source == InstallationIdSource.None
                    ? resolvedAfterFailure
                    : InstallationIdFile.Provisioned(resolvedAfterFailure.Id, fresh);
            }
        }

        /// <summary>
        /// Persists an explicitly supplied id at the shared path. An id that is not usable is
        /// refused: writing <c>&lt;empty-guid&gt;</c> — which the reader rejects anyway — would
        /// strand the machine with no reachable id at all.
        /// </summary>
        public void Save(string installationId)
        {
            if (!InstallationIdFile.IsUsableId(installationId))
            {
                Trace.TraceWarning($"Refused unusable installation id '{installationId}'; nothing written.");
                return;
            }

            // Overwrites whatever id the Robot shares at this path.
            InstallationIdFile.WriteAtomically(_fileSystem, CurrentLegacyPath, installationId, overwrite: true);
        }
    }
}
