/*
 * Saves a string-to-string dictionary as JSON in a state file, with sidecar files named by suffix.
 * Load removes any leftover temp file and reads the main file with retries. If the main file is
 * missing, unreadable or unparsable, Load falls back to the backup, first moving an unparsable
 * main file aside to the corrupt name. The returned status says which path produced the state, and
 * an empty dictionary comes back when nothing usable exists. SaveState writes a temp file and
 * swaps it in, and File.Replace keeps the previous content as the backup.
 */
using System.IO.Abstractions;
using System.Runtime.Serialization.Json;
using Microsoft.Extensions.Logging;

namespace UiPath.Connected.Updater.Core.StateManagement;

internal class KeyValueSerializer : IKeyValueSerializer
{
    internal const string TempSuffix = ".tmp";
    // The previous state file. Read only when the main file is unusable.
    internal const string BackupSuffix = ".bak";
    // Unparsable state, set aside rather than deleted.
    internal const string CorruptSuffix = ".corrupt";

    /// <summary>
    /// With 3 attempts and a 200 ms delay, a read makes at most two waits, about 400 ms in all,
    /// before the last exception propagates.
    /// </summary>
    private const int ReadAttempts = 3;
    private const int WriteAttempts = 3;
    private static readonly TimeSpan ReadRetryDelay = TimeSpan.FromMilliseconds(200);
    private static readonly TimeSpan WriteRetryDelay = TimeSpan.FromMilliseconds(200);

    private readonly IFileSystem _fileSystem;
    private readonly ILogger<KeyValueSerializer> _logger;
    /// <summary>
    /// The internal constructor accepts a replacement for Thread.Sleep, so the retry waits can be
    /// skipped.
    /// </summary>
    private readonly Action<TimeSpan> _sleep;

    public KeyValueSerializer(IFileSystem fileSystem, ILogger<KeyValueSerializer> logger)
        : this(fileSystem, logger, Thread.Sleep)
    {
    }

    internal KeyValueSerializer(IFileSystem fileSystem, ILogger<KeyValueSerializer> logger, Action<TimeSpan> sleep)
    {
        _fileSystem = fileSystem;
        _logger = logger;
        _sleep = sleep;
    }

    /// <summary>
    /// Drops the load status and returns only the dictionary.
    /// </summary>
    public IDictionary<string, string> LoadState(string filename) => Load(filename).State;

    public StateLoadResult Load(string filename)
    {
        // A temp file left by an interrupted save is never read. Only the main file or its backup
        // can supply state.
        DeleteIfExists(filename + TempSuffix);

        byte[] payload;
        try
        {
            payload = ReadWithRetry(filename);
        }
        catch (Exception ex) when (IsNotFound(ex))
        {
            // When the main file is missing, the result is Missing if there is also no backup, and
            // RecoveredFromBackup if the backup loads.
            return LoadFromBackup(filename,
                whenNoBackup: StateLoadStatus.Missing,
                whenRecovered: StateLoadStatus.RecoveredFromBackup);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to open {StateFile}", filename);
            return LoadFromBackup(filename,
                whenNoBackup: StateLoadStatus.Corrupt,
                whenRecovered: StateLoadStatus.CorruptRecoveredFromBackup);
        }

        try
        {
            return new StateLoadResult(Deserialize(payload), StateLoadStatus.Loaded);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to parse {StateFile}", filename);
            // The unparsable file is moved aside before the backup is read. A later Load then
            // finds no main file and goes the not-found route.
            Quarantine(filename);
            return LoadFromBackup(filename,
                whenNoBackup: StateLoadStatus.Corrupt,
                whenRecovered: StateLoadStatus.CorruptRecoveredFromBackup);
        }
    }

    private static bool IsNotFound(Exception ex) =>
        ex is FileNotFoundException or DirectoryNotFoundException;

    /// <summary>
    /// The installer may be rewriting this file. Backing off briefly turns a transient
    /// conflict into a clean read instead of an error.
    /// </summary>
    private byte[] ReadWithRetry(string filename)
    {
        // Attempts 1 and 2 swallow IOException and UnauthorizedAccessException and wait before
        // retrying. On attempt 3 any exception escapes. Not-found errors are never retried.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return _fileSystem.File.ReadAllBytes(filename);
            }
            catch (Exception ex) when (attempt < ReadAttempts
                && !IsNotFound(ex)
                && (ex is IOException || ex is UnauthorizedAccessException))
            {
                _sleep(ReadRetryDelay);
            }
        }
    }

    /// <summary>
    /// Sets aside an unparsable file instead of deleting it.
    /// </summary>
    private void Quarantine(string filename)
    {
        var corruptFile = filename + CorruptSuffix;
        try
        {
            // Any older corrupt file is deleted first so that Move does not fail on an existing
            // destination. Only the latest corrupt copy is kept.
            DeleteIfExists(corruptFile);
            _fileSystem.File.Move(filename, corruptFile);
        }
        catch (Exception ex)
        {
            // A failed move is logged only at trace level, and loading goes on to the backup.
            _logger.LogTrace(ex, "Could not move {StateFile} to {CorruptFile}", filename, corruptFile);
        }
    }

    private StateLoadResult LoadFromBackup(
        string filename,
        StateLoadStatus whenNoBackup,
        StateLoadStatus whenRecovered)
    {
        var backupFile = filename + BackupSuffix;

        byte[] payload;
        try
        {
            payload = ReadWithRetry(backupFile);
        }
        catch (Exception ex) when (IsNotFound(ex))
        {
            // Only a failed main file is logged as an error here. A missing main file with no
            // backup is not logged.
            if (whenNoBackup == StateLoadStatus.Corrupt)
            {
                _logger.LogError("{StateFile} is unreadable and no backup exists; starting with empty state",
                    filename);
            }
            return new StateLoadResult(new Dictionary<string, string>(), whenNoBackup);
        }
        catch (Exception ex)
        {
            // A backup that exists but cannot be read gives Corrupt, even when the main file was
            // only missing.
            return BackupUnusable(filename, backupFile, ex);
        }

        try
        {
            var state = Deserialize(payload);
            // Recovery is logged as a warning with the number of keys recovered.
            _logger.LogWarning("{StateFile} is unusable; recovered {KeyCount} keys from {BackupFile}",
                filename, state.Count, backupFile);
            return new StateLoadResult(state, whenRecovered);
        }
        catch (Exception ex)
        {
            return BackupUnusable(filename, backupFile, ex);
        }
    }

    private StateLoadResult BackupUnusable(string filename, string backupFile, Exception ex)
    {
        _logger.LogError(ex, "{StateFile} is unusable and {BackupFile} is unreadable; starting with empty state",
            filename, backupFile);
        return new StateLoadResult(new Dictionary<string, string>(), StateLoadStatus.Corrupt);
    }

    public bool SaveState(IDictionary<string, string> state, string filename)
    {
        // The temp file sits next to the state file, so the swap below stays in the same
        // directory.
        var tempFile = filename + TempSuffix;

        // Attempts 1 and 2 retry on IOException or UnauthorizedAccessException. The third such
        // failure, or any other exception, falls through to the final catch and returns false.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                // Serializing inside the try means a serialization error also returns false
                // instead of throwing.
                WriteAndSwap(Serialize(state), tempFile, filename);
                return true;
            }
            catch (Exception ex) when (attempt < WriteAttempts
                && (ex is IOException || ex is UnauthorizedAccessException))
            {
                // Another process holds the file or the temp name. Remove a stale temp file
                // before retrying and back off.
                DeleteIfExists(tempFile);
                _sleep(WriteRetryDelay);
            }
            catch (Exception ex)
            {
                // Never surfaced to the caller. The previous file is left in place and the
                // next SaveState retries the whole state.
                _logger.LogWarning(ex, "Failed to save {StateFile}; the previous file is kept", filename);
                DeleteIfExists(tempFile);
                return false;
            }
        }
    }

    /// <summary>
    /// Writes to a temp file and swaps it in, so the state file is never observed
    /// half-written.
    /// </summary>
    private void WriteAndSwap(byte[] payload, string tempFile, string filename)
    {
        // FileMode.Create truncates any leftover temp file, and FileShare.None blocks other
        // readers and writers while it is written.
        using (var stream = _fileSystem.FileStream.New(tempFile, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(payload, 0, payload.Length);
            // Flush(true) forces the bytes to disk before the swap, so the swapped-in file is
            // complete.
            stream.Flush(true);
        }

        // File.Replace needs an existing destination, so the first save moves the temp file into
        // place instead.
        if (_fileSystem.File.Exists(filename))
        {
            // The old state file becomes the backup that Load falls back to.
            _fileSystem.File.Replace(tempFile, filename, filename + BackupSuffix, ignoreMetadataErrors: false);
        }
        else
        {
            _fileSystem.File.Move(tempFile, filename);
        }
    }

    /// <summary>
    /// Failures are logged at trace level and swallowed, so cleanup never breaks a load or save.
    /// </summary>
    private void DeleteIfExists(string path)
    {
        try
        {
            if (_fileSystem.File.Exists(path))
            {
                _fileSystem.File.Delete(path);
            }
        }
        catch (Exception ex)
        {
            _logger.LogTrace(ex, "Could not delete {File}", path);
        }
    }

    private static byte[] Serialize(IDictionary<string, string> state)
    {
        using var stream = new MemoryStream();
        // Copies the state into a concrete Dictionary, because the serializer is typed for
        // Dictionary<string, string>.
        CreateSerializer().WriteObject(stream, new Dictionary<string, string>(state));
        return stream.ToArray();
    }

    private static Dictionary<string, string> Deserialize(byte[] payload)
    {
        using var stream = new MemoryStream(payload);
        // A null result throws InvalidDataException, which Load handles as a parse failure.
        return CreateSerializer().ReadObject(stream) as Dictionary<string, string>
            ?? throw new InvalidDataException("State payload is not a key/value dictionary");
    }

    private static DataContractJsonSerializer CreateSerializer() =>
        new(typeof(Dictionary<string, string>));
}
