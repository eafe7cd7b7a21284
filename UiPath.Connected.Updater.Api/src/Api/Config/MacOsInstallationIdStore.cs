using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UiPath.Connected.Updater.Api.FileSystem;

namespace UiPath.Connected.Updater.Api.Config
{
    /// <summary>
    /// Owns the macOS installation id lifecycle: the machine-wide stable file (no hostname in the
    /// path), the per-hostname file left behind by legacy Robot/Updater components, and the one-time
    /// migration between them. Every component on a machine therefore resolves the same id no matter
    /// what hostname it reports or how its bootstrap assets changed.
    ///
    /// Resolution order:
    /// 1. the stable file, if it holds a usable id;
    /// 2. the current-hostname legacy file, if it holds a usable id;
    /// 3. among other hostnames' legacy files, the one that existed first (smallest creation time,
    ///    ordinal tie-break) — an installation adopts the identity of the first component that ever
    ///    ran it, and every client eventually collapses onto that one id;
    /// 4. otherwise a fresh id, which is also written to the legacy file so a not-yet-migrated
    ///    sibling component on the machine adopts it instead of minting its own.
    /// </summary>
    internal sealed class MacOsInstallationIdStore
    {
        /// <summary>
        /// Bounds how many other-hostname folders are read per scan. Names are cut in ordinal
        /// order, so the same 32 are chosen every time and later ones are never considered.
        /// </summary>
        internal const int MaxLegacyCandidates = 32;

        private readonly IFileSystemAbstraction _fileSystem;
        private readonly IFileMetadataOperations? _metadata;
        private readonly string _legacyRoot;
        private readonly string _hostname;

        public MacOsInstallationIdStore(IFileSystemAbstraction fileSystem, string configRoot, string hostname)
        {
            _fileSystem = fileSystem;
            // Null when creation times are unavailable; every candidate then ties and ordinal name
            // order decides.
            _metadata = fileSystem as IFileMetadataOperations;
            _hostname = hostname;
            // Legacy paths include a hostname; the stable path below does not, so a renamed
            // machine keeps its id.
            _legacyRoot = Path.Combine(configRoot, "UiPath", "UpdateService");
            StablePath = Path.Combine(configRoot, "UiPathConnected", "Updater", InstallationIdFile.FileName);
            CurrentLegacyPath = Path.Combine(_legacyRoot, hostname, InstallationIdFile.FileName);
        }

        public string StablePath { get; }
        public string CurrentLegacyPath { get; }

        public string Resolve() => ResolveDetailed().Id;

        public InstallationIdResolution ResolveDetailed()
        {
            // Both files are read up front so that a disagreement can be reported.
            var stable = TryReadUsableId(StablePath);
            var current = TryReadUsableId(CurrentLegacyPath);

            if (stable is not null)
            {
                // The stable file always wins. A conflict is flagged only when both ids are usable
                // and differ.
                var conflict = current is not null && !InstallationIdFile.SameId(stable, current);
                if (conflict)
                    Trace.TraceWarning($"InstallationId conflict: {StablePath} holds {stable}, {CurrentLegacyPath} holds {current}; using {stable}.");
                return new InstallationIdResolution(stable, InstallationIdSource.StableFile, conflict);
            }

            if (current is not null)
                return new InstallationIdResolution(current, InstallationIdSource.CurrentHostnameLegacy, conflict: false);

            // Resolution never writes. Source None means no usable id was found; callers must test
            // Source rather than use Id.
            var earliestOther = EarliestOtherLegacyId();
            return earliestOther is null
                ? new InstallationIdResolution(Guid.Empty.ToString(), InstallationIdSource.None, conflict: false)
                : new InstallationIdResolution(earliestOther, InstallationIdSource.OtherHostnameLegacy, conflict: false);
        }

        /// <summary>
        /// Guarantees <see cref="StablePath"/> exists, deriving it from whatever a legacy component
        /// left behind before ever generating a new id.
        /// </summary>
        public InstallationIdResolution EnsureExists()
        {
            var resolved = ResolveDetailed();
            // Any found source is returned as is, including an id from another hostname's file; a
            // legacy id is first copied into the stable file.
            if (resolved.Source != InstallationIdSource.None)
            {
                if (resolved.Source != InstallationIdSource.StableFile)
                {
                    try
                    {
                        WriteAtomically(StablePath, resolved.Id, overwrite: true);
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceWarning($"Could not write the installation id to {StablePath}: {ex.Message}.");
                    }
                }
                return resolved;
            }

            // Only a proposal: CreateOrAdopt may return a peer's id instead.
            var fresh = Guid.NewGuid().ToString();
            try
            {
                // The current-hostname legacy file doubles as the rendezvous point with a sibling
                // component that still runs without this library: first writer there wins, both
                // sides adopt the same id.
                var id = InstallationIdFile.CreateOrAdopt(_fileSystem, CurrentLegacyPath, fresh);
                // Writes whichever id won, overwriting because the stable file held nothing
                // usable.
                WriteAtomically(StablePath, id, overwrite: true);
                var result = InstallationIdFile.Provisioned(id, fresh);
                if (result.Source == InstallationIdSource.Regenerated)
                    Trace.TraceWarning($"No usable installation id under {_legacyRoot} or at {StablePath}; generated {fresh}.");
                return result;
            }
            catch (Exception ex)
            {
                // Legacy root unwritable or similar: still adopt whatever a peer provisioned meanwhile.
                var resolvedAfterFailure = ResolveDetailed();
                Trace.TraceWarning($"Could not provision the installation id: {ex.Message}; it resolves to {resolvedAfterFailure.Id} ({resolvedAfterFailure.Source}).");
                return resolvedAfterFailure.Source == InstallationIdSource.None
                    ? resolvedAfterFailure
                    : InstallationIdFile.Provisioned(resolvedAfterFailure.Id, fresh);
            }
        }

        /// <summary>
        /// Persists an explicitly supplied id. An id that is not usable is refused: writing
        /// <c>&lt;empty-guid&gt;</c> — which the reader rejects anyway — would strand the machine
        /// with no reachable id at all.
        /// </summary>
        public void Save(string installationId)
        {
            if (!InstallationIdFile.IsUsableId(installationId))
            {
                Trace.TraceWarning($"Refused unusable installation id '{installationId}'; nothing written.");
                return;
            }

            // The stable file is written first and overwritten, so the supplied id takes effect
            // even if the legacy step below fails.
            WriteAtomically(StablePath, installationId, overwrite: true);

            // Don't clobber a current-hostname legacy id: adopt-if-absent; a disagreement is
            // surfaced, not overwritten.
            var actual = InstallationIdFile.CreateOrAdopt(_fileSystem, CurrentLegacyPath, installationId);
            if (!InstallationIdFile.SameId(actual, installationId))
                Trace.TraceWarning($"InstallationId conflict: kept {actual} in {CurrentLegacyPath} (shared with the Robot); pinned {installationId} in {StablePath}.");
        }

        /// <summary>
        /// Only the stable file is removed; a legacy file stays, so the next resolve falls back to
        /// it. File.Delete ignores a missing file but throws DirectoryNotFoundException for a
        /// missing folder.
        /// </summary>
        public void Remove()
        {
            try
            {
                _fileSystem.File.Delete(StablePath);
            }
            catch (DirectoryNotFoundException)
            {
                Trace.TraceInformation("Can't delete " + StablePath + " (file not found).");
            }
        }

        private void WriteAtomically(string path, string installationId, bool overwrite)
        {
            InstallationIdFile.WriteAtomically(_fileSystem, path, installationId, overwrite);
        }

        private string? TryReadUsableId(string path) => InstallationIdFile.TryReadUsableId(_fileSystem, path);

        /// <summary>
        /// The usable id of the oldest other-hostname legacy file, or null when none exist. Reads
        /// every candidate's id before ordering, so the chosen id is the one that existed first.
        /// </summary>
        private string? EarliestOtherLegacyId()
        {
            try
            {
                if (!_fileSystem.Directory.Exists(_legacyRoot))
                    return null;

                // Keeps subdirectories only and drops the current hostname, compared
                // case-insensitively. It caps by name before reading, drops folders without a
                // usable id, then orders by creation time; the stable OrderBy keeps name order on
                // ties. Example: "b" created at t1 and "a" at t2 gives b's id; with no times it
                // gives a's.
                return _fileSystem.Directory.EnumerateFileSystemEntries(_legacyRoot)
                    .Where(_fileSystem.Directory.Exists)
                    .Select(Path.GetFileName)
                    .Where(name => !string.Equals(name, _hostname, StringComparison.OrdinalIgnoreCase))
                    .Select(name => name!)
                    .OrderBy(name => name, StringComparer.Ordinal)
                    .Take(MaxLegacyCandidates)
                    .Select(name => Path.Combine(_legacyRoot, name, InstallationIdFile.FileName))
                    .Select(path => (Path: path, Id: TryReadUsableId(path)))
                    .Where(candidate => candidate.Id is not null)
                    // A candidate whose birth time can't be read sorts last: the rest are known
                    // to have existed first.
                    .OrderBy(candidate => _metadata?.TryGetCreationTimeUtc(candidate.Path) ?? DateTime.MaxValue)
                    .Select(candidate => candidate.Id!)
                    .FirstOrDefault();
            }
            catch (Exception ex)
            {
                // Any scan failure means no other-hostname id rather than an error.
                Trace.TraceWarning("Could not scan " + _legacyRoot + " for installation ids: " + ex.Message);
                return null;
            }
        }
    }

    /// <summary>
    /// Id, where it came from, and whether the stable and legacy files disagreed.
    /// </summary>
    internal readonly struct InstallationIdResolution
    {
        public InstallationIdResolution(string id, InstallationIdSource source, bool conflict)
        {
            Id = id;
            Source = source;
            Conflict = conflict;
        }

        public string Id { get; }
        public InstallationIdSource Source { get; }
        public bool Conflict { get; }
    }
}
