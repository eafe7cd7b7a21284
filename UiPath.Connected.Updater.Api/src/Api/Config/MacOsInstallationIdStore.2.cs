using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using UiPath.Connected.Updater.Api.FileSystem;

namespace UiPath.Connected.Updater.Api.Config;

/// <summary>
/// Resolution and storage rules for the installation id the Mac Updater shares with the
/// co-located Robot.
///
/// The id file is the same JSON document the Legacy Zeus agent writes on Windows; the two only
/// differ in where the file lives. Every consumer reads the
/// file at the well-known path, so that path must never change -- that is the identity contract
/// this type exists to protect.
///
/// Resolution order, per tick:
///   1. the stable file, which is the pinned id once availability
///      repair has run;
///   2. the current hostname's file;
///   3. otherwise the earliest-created file under another hostname (ties broken by directory
///      name): a .pkg reinstall under a new hostname must not roll the updater off its installation
///      while the Robot still points at the previous one. The key is the filesystem's own creation
///      time (birth time on APFS, inode change time on the .NET 10 POSIX surface), which never goes
///      backwards, instead of a daemon-run timestamp, because the daemon persists its clock and
///      rewinds it to its last write while it is out of the pkg's transaction-wide
///      saveOldClockForTransaction pin (a stop+start, or the brief restart done across
///      com.uipath.connected.platform's upgrade-then-install boundary) -- a legacy directory stamped
///      `now` during that uninstall can then outrank the Robot-pinned migrated one under the
///      generic key and roll the updater off a perfectly healthy install. Duplicate hostnames like
///      "Mac001" vs "MAC001" do exist in the wild.
/// </summary>
internal sealed class MacOsInstallationIdStore
{
    /// <summary>
    /// Same file name in the stable and legacy locations so both hold the same JSON document.
    /// </summary>
    private const string FileName = "installation.json";

    /// <summary>
    /// Generic (non-current-hostname) candidates considered when no hostname-scoped file is
    /// pinned: there can be many abandoned hostname directories in the wild, and creation-time
    /// key queries stay bounded this way. When the 32 oldest candidates are all unreadable
    /// (corrupt or stale), a newer readable legacy directory stays unpinned; the resolver falls
    /// back to a fresh install, and the same cap applies on the next tick.
    /// </summary>
    internal const int MaxLegacyCandidates = 32;

    private readonly IFileSystemAbstraction _fileSystem;

    // Present in production (FileSystemAbstraction implements it), absent in minimal test fakes.
    private readonly IFileMetadataOperations? _metadata;
    private readonly string _legacyRoot;
    private readonly string _hostname;

    public MacOsInstallationIdStore(IFileSystemAbstraction fileSystem, string configRoot, string hostname)
    {
        _fileSystem = fileSystem;
        // Null turns writes into plain non-atomic writes and makes every candidate's creation time
        // unknown.
        _metadata = fileSystem as IFileMetadataOperations;
        _hostname = hostname;
        _legacyRoot = Path.Combine(configRoot, "UiPath", "UpdateService");
        StablePath = Path.Combine(configRoot, "UiPathConnected", "Updater", FileName);
        CurrentLegacyPath = Path.Combine(_legacyRoot, hostname, FileName);
    }

    /// <summary>
    /// The hostname-independent pinned location.
    /// </summary>
    public string StablePath { get; }

    /// <summary>
    /// The pre-change Legacy Zeus path for this Mac's current hostname: where older Mac Updaters
    /// wrote (and where the Mac .NET Robot still reads), and the verification target for whether
    /// the shared Robot points at this installation.
    /// </summary>
    public string CurrentLegacyPath { get; }

    /// <summary>
    /// The installation id to use this tick; the zero guid only when the machine has never seen one
    /// (same contract as the Legacy Zeus store).
    /// </summary>
    public string Resolve() => ResolveDetailed().Id;

    public InstallationIdResolution ResolveDetailed()
    {
        // Both files are read every tick, so the conflict check and the fallback see the same
        // state.
        var stable = TryReadUsableId(StablePath);
        var current = TryReadUsableId(CurrentLegacyPath);

        if (stable != null)
        {
            // Compared as guids, so case or format differences in the text are not conflicts.
            var conflict = current != null && !SameId(stable, current);
            if (conflict)
            {
                Trace.TraceWarning(
                    $"InstallationId conflict: {StablePath} holds {stable}, {CurrentLegacyPath} holds {current}; using {stable}.");
            }

            return new InstallationIdResolution(stable, InstallationIdSource.StableFile, conflict);
        }

        if (current != null)
        {
            return new InstallationIdResolution(current, InstallationIdSource.CurrentHostnameLegacy, false);
        }

        var otherHostname = EarliestOtherLegacyId();
        if (otherHostname != null)
        {
            return new InstallationIdResolution(otherHostname, InstallationIdSource.OtherHostnameLegacy, false);
        }

        // Zero guid signals that no id exists anywhere.
        return new InstallationIdResolution(Guid.Empty.ToString(), InstallationIdSource.None, false);
    }

    /// <summary>
    /// Always lands the id in the hostname-independent location. An existing usable legacy file for
    /// the current hostname is left as it is (it is shared with the Robot); otherwise the legacy
    /// file is written too, replacing an unusable one. Another hostname's directory is never touched.
    ///
    /// When the filesystem supports renames, writes go through a temp file and a rename, so a write
    /// that fails leaves the previous id in place.
    /// </summary>
    public void Save(string installationId)
    {
        // Null, unparseable or zero guid values are refused so they can never pin the stable path.
        if (!IsUsableId(installationId))
        {
            Trace.TraceWarning($"Refused unusable installation id '{installationId}'; nothing written.");
            return;
        }

        // Stable file first: if the legacy write fails, the pin already holds the id.
        WriteAtomically(StablePath, installationId, overwrite: true);

        var current = TryReadUsableId(CurrentLegacyPath);
        if (current != null)
        {
            if (!SameId(current, installationId))
            {
                Trace.TraceWarning(
                    $"InstallationId conflict: kept {current} in {CurrentLegacyPath} (shared with the Robot); pinned {installationId} in {StablePath}.");
            }

            // An existing usable legacy file is never overwritten, even when it differs.
            return;
        }

        // An existing (unusable) file is replaced; a missing one is created without overwrite, so a
        // concurrent Legacy Zeus write between the two reads wins and is left alone.
        var existedBefore = _fileSystem.File.Exists(CurrentLegacyPath);
        try
        {
            // Without overwrite, a file created since the Exists check makes the move throw
            // instead of replacing it.
            WriteAtomically(CurrentLegacyPath, installationId, existedBefore);
        }
        catch (IOException ex) when (!existedBefore && _fileSystem.File.Exists(CurrentLegacyPath))
        {
            // A concurrent Legacy Zeus write won the race for the file we created: it stays
            // authoritative (and this process may not be allowed to replace it), the stable pin
            // above already carries our id.
            Trace.TraceWarning($"Kept the concurrently created {CurrentLegacyPath}: {ex.Message}");
        }
    }

    /// <summary>
    /// Only the stable pin is deleted; legacy files are shared and left alone.
    /// </summary>
    public void Remove()
    {
        try
        {
            _fileSystem.File.Delete(StablePath);
        }
        catch (DirectoryNotFoundException)
        {
            Trace.TraceInformation($"Can't delete {StablePath} (file not found).");
        }
    }

    private void WriteAtomically(string path, string installationId, bool overwrite)
    {
        // The directory is created before the temp file is written next to the target.
        _fileSystem.Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (_metadata == null)
        {
            // Minimal/test filesystems without rename support: plain writes.
            WriteJson(path, installationId);
            return;
        }

        // The temp file sits next to the target so the rename stays atomic on one filesystem; the
        // GUID keeps concurrent writers apart, the finally clears a temp left behind when the
        // publish fails.
        var tempPath = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            WriteJson(tempPath, installationId);
            _metadata.MoveFile(tempPath, path, overwrite);
        }
        finally
        {
            // After a successful move the temp path no longer exists, so only a failed publish
            // leaves something to delete.
            if (_fileSystem.File.Exists(tempPath))
            {
                _fileSystem.File.Delete(tempPath);
            }
        }
    }

    private void WriteJson(string path, string installationId)
    {
        // FileMode.Create truncates, so a shorter id leaves no trailing bytes of the old one.
        using var stream = _fileSystem.File.Open(path, FileMode.Create);
        new DataContractJsonSerializer(typeof(LegacyInstallationId)).WriteObject(
            stream,
            new LegacyInstallationId { InstallationId = installationId });
    }

    private string? EarliestOtherLegacyId()
    {
        try
        {
            if (!_fileSystem.Directory.Exists(_legacyRoot))
            {
                return null;
            }

            // Any scan failure, even an enumeration error, falls back to a fresh install instead
            // of failing the tick.
            return _fileSystem.Directory.EnumerateFileSystemEntries(_legacyRoot)
                .Where(entry => _fileSystem.Directory.Exists(entry))
                .Select(entry => Path.GetFileName(entry))
                .Where(name => !string.Equals(name, _hostname, StringComparison.OrdinalIgnoreCase))
                .OrderBy(name => name!, StringComparer.Ordinal) // bounding order only; selection stays creation-time
                .Take(MaxLegacyCandidates)
                .Select(name => Path.Combine(_legacyRoot, name!, FileName))
                .Select(path => (Path: path, Id: TryReadUsableId(path)))
                .Where(candidate => candidate.Id != null)
                .OrderBy(candidate => _metadata?.TryGetCreationTimeUtc(candidate.Path) ?? DateTime.MaxValue)
                .Select(candidate => candidate.Id)
                .FirstOrDefault();
        }
        catch (Exception ex)
        {
            Trace.TraceWarning($"Could not scan {_legacyRoot} for installation ids: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Only a readable file holding a real machine id counts as pinned: the zero guid is what
    /// Legacy Zeus leaves behind for a machine it never attended, so pinning it would block the
    /// stable path forever, and an unparseable id would make every generic candidate lose the
    /// earliest-wins ordering (invalid is not "older") while contributing nothing. An unreadable
    /// file therefore neither pins nor wins below any real candidate.
    /// </summary>
    private string? TryReadUsableId(string path)
    {
        try
        {
            if (!_fileSystem.File.Exists(path))
            {
                return null;
            }

            using var stream = _fileSystem.File.OpenRead(path);
            var value = new DataContractJsonSerializer(typeof(LegacyInstallationId)).ReadObject(stream) as LegacyInstallationId;
            // The zero guid and unparseable text return null, same as a missing file.
            return IsUsableId(value?.InstallationId) ? value!.InstallationId : null;
        }
        catch (Exception ex)
        {
            Trace.TraceWarning($"Ignoring unreadable installation id file {path}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// False if either side does not parse, so an unparseable pair never counts as equal.
    /// </summary>
    private static bool SameId(string left, string right) =>
        Guid.TryParse(left, out var leftGuid) && Guid.TryParse(right, out var rightGuid) && leftGuid == rightGuid;

    private static bool IsUsableId(string? id) => id != null && Guid.TryParse(id, out var guid) && guid != Guid.Empty;
}

/// <summary>
/// Outcome of one resolver tick: the id plus what produced it, so the repair tick can skip the
/// re-verification that pinning the already-pinned id requires, and so the repair step can tell a
/// conflict should be reported even when the Robot already points at the installation.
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

    /// <summary>
    /// True when the stable file and the current-hostname legacy file name different published
    /// ids for this Mac; the stable file won.
    /// </summary>
    public bool Conflict { get; }
}
