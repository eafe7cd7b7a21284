using System.IO.Abstractions;
using System.Runtime.ExceptionServices;

namespace UiPath.Connected.Updater.Core.StateManagement;

internal class StateManager : IStateManager
{
    private readonly IKeyValueSerializer _keyValueSerializer;
    private readonly IFileSystem _fileSystem;

    /// <summary>
    /// Guards every field below. The serializer is only called while this lock is held.
    /// </summary>
    private readonly object _lock = new();

    private IDictionary<string, string>? _state;
    private string? _stateFileName;
    private int _saveFailureCount;

    /// <summary>
    /// Set when the last save did not reach disk. It is distinct from
    /// <see cref="_saveFailureCount"/>, which counts failures since startup: a single failure
    /// must still trigger a retry on the next mutation.
    /// </summary>
    private bool _savePending;

    /// <summary>
    /// Set when the state loaded from an unreadable file. Until a save succeeds, none of the
    /// in-memory state has been verified against the disk. Cleared on the first successful
    /// save.
    /// </summary>
    private bool _diskUnverified;

    /// <summary>
    /// Null until the state has been loaded.
    /// </summary>
    private StateLoadStatus? _loadStatus;

    /// <summary>
    /// Cumulative count of state saves that did not verifiably land on disk.
    /// </summary>
    public int SaveFailureCount
    {
        get
        {
            lock (_lock)
            {
                return _saveFailureCount;
            }
        }
    }

    /// <summary>
    /// Null until the state has been loaded. Lets diagnostics say whether the client is
    /// running on the state file it wrote or on one it had to recover.
    /// </summary>
    public StateLoadStatus? LoadStatus
    {
        get
        {
            lock (_lock)
            {
                return _loadStatus;
            }
        }
    }

    /// <summary>
    /// Number of keys held in memory.
    /// </summary>
    public int KeyCount
    {
        get
        {
            lock (_lock)
            {
                return _state?.Count ?? 0;
            }
        }
    }

    /// <summary>
    /// Nothing is read here. The file loads on first access, under the lock.
    /// </summary>
    public StateManager(
        IKeyValueSerializer stateSerializer,
        ApplicationConstants.IApplicationConstants applicationConstants,
        IFileSystem fileSystem)
    {
        _keyValueSerializer = stateSerializer;
        _fileSystem = fileSystem;
        _stateFileName = applicationConstants.StateFilePath;
    }

    /// <inheritdoc cref="IStateManager.AddKeyData"/>
    public void AddKeyData(string key, string data) => TryAddKeyData(key, data);

    /// <inheritdoc />
    public bool TryAddKeyData(string key, string data)
    {
        if (key == null)
        {
            throw new ArgumentNullException(nameof(key));
        }

        lock (_lock)
        {
            if (_stateFileName is null)
            {
                // After Uninstall, writes report false and touch no file.
                return false;
            }

            var state = EnsureLoaded(_stateFileName);
            // A null value is stored as empty, the same thing GetKeyData returns for an absent
            // key.
            var value = data ?? string.Empty;

            // Skipping the save needs a clean state: after a failed save the in-memory
            // value is already updated and only the next mutation retries the write.
            if (!_savePending && state.TryGetValue(key, out var existing) && existing == value)
            {
                return true;
            }

            state[key] = value;
            // Memory keeps the new value even when the save fails.
            return Save(state, _stateFileName);
        }
    }

    public string GetKeyData(string key)
    {
        if (key == null)
        {
            throw new ArgumentNullException(nameof(key));
        }

        lock (_lock)
        {
            // Uninstalled: report no data rather than refilling _state from a file that is
            // about to be deleted.
            if (_stateFileName is null)
            {
                return string.Empty;
            }

            var state = EnsureLoaded(_stateFileName);
            // An absent key reads as an empty string, never null.
            return state.TryGetValue(key, out var value) ? value : string.Empty;
        }
    }

    public void RemoveKeyData(string key) => TryRemoveKeyData(key);

    /// <inheritdoc />
    public bool TryRemoveKeyData(string key)
    {
        if (key == null)
        {
            throw new ArgumentNullException(nameof(key));
        }

        lock (_lock)
        {
            if (_stateFileName is null)
            {
                return false;
            }

            var state = EnsureLoaded(_stateFileName);

            // Nothing in memory differs from disk: either the key is already gone or every
            // change was persisted. An unverified load is the exception, since the on-disk
            // content is not what is being reported.
            if (!state.ContainsKey(key) && !_savePending)
            {
                return !_diskUnverified;
            }

            // Reached also for an absent key while a save is pending, so the earlier unsaved
            // changes get written.
            state.Remove(key);
            return Save(state, _stateFileName);
        }
    }

    /// <inheritdoc />
    /// <remarks>
    /// Terminal for the manager instance: after this call every read reports no data and
    /// every write is a no-op. The state file and its sidecars are deleted under
    /// <c>_lock</c>; the first deletion failure is rethrown once all were attempted.
    /// </remarks>
    public void Uninstall()
    {
        lock (_lock)
        {
            var stateFileName = _stateFileName;
            if (stateFileName is null)
            {
                return;
            }

            // Deregister first so any later save turns into a no-op.
            _stateFileName = null;

            Exception? failure = null;
            // The empty suffix is the state file itself. The others are the serializer's temp,
            // backup and corrupt files.
            foreach (var sidecar in new[] { string.Empty, KeyValueSerializer.BackupSuffix, KeyValueSerializer.TempSuffix, KeyValueSerializer.CorruptSuffix })
            {
                var path = stateFileName + sidecar;
                try
                {
                    if (_fileSystem.File.Exists(path))
                    {
                        _fileSystem.File.Delete(path);
                    }
                }
                catch (Exception ex)
                {
                    // Only the first failure is kept, and the loop continues so every file is
                    // still attempted.
                    failure ??= ex;
                }
            }

            if (failure is not null)
            {
                // Rethrown with its original stack trace. _state stays in memory but is
                // unreachable, because _stateFileName is null.
                ExceptionDispatchInfo.Capture(failure).Throw();
            }
        }
    }

    /// <summary>
    /// Must be called while holding <c>_lock</c>.
    /// </summary>
    private IDictionary<string, string> EnsureLoaded(string stateFileName)
    {
        // Loaded once. Later calls reuse _state even if the installer changes the file afterwards.
        if (_state is null)
        {
            var loaded = _keyValueSerializer.Load(stateFileName);
            _state = loaded.State;
            _loadStatus = loaded.Status;

            // Recovered data is newer than the file the user sees until it lands.
            _savePending = loaded.Status is StateLoadStatus.RecoveredFromBackup
                or StateLoadStatus.CorruptRecoveredFromBackup;

            // For `Corrupt`, `_state` starts empty; until a save succeeds nothing is known
            // to be on disk.
            _diskUnverified = loaded.Status == StateLoadStatus.Corrupt;
        }

        return _state;
    }

    /// <returns><c>true</c> when the state reached disk.</returns>
    private bool Save(IDictionary<string, string> state, string stateFileName)
    {
        // Every failed save is counted, including repeated retries of the same change.
        _savePending = !_keyValueSerializer.SaveState(state, stateFileName);

        if (_savePending)
        {
            _saveFailureCount++;
        }
        else
        {
            _diskUnverified = false;
        }

        return !_savePending;
    }
}
