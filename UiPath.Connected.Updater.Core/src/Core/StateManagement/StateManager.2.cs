using System;
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Runtime.ExceptionServices;
using UiPath.Connected.Updater.Core.ApplicationConstants;

namespace UiPath.Connected.Updater.Core.StateManagement;

/// <summary>
/// Access to the cached state and the state file is serialised through an internal lock.
/// </summary>
internal class StateManager : IStateManager
{
	private readonly IKeyValueSerializer _keyValueSerializer;
	private readonly IFileSystem _fileSystem;
	private IDictionary<string, string>? _state;
	private string? _stateFileName;

	// The file write can fail (disk full, AV lock, permissions, …).
	// SaveFailureCount counts the failed saves.
	private int _saveFailureCount;

	// Set when the in-memory cache is known to diverge from disk: AddKeyData/RemoveKeyData
	// mutate the cache before calling Save, so a failed write leaves future no-op
	// detection (the early-return on identical values) comparing against the unsaved
	// in-memory cache rather than what's actually on disk. The next successful Save
	// closes the gap; if a caller re-adds the same value while savePending is true we
	// must not early-return on the assumption that disk already holds it.
	//
	// It is also set when the state was loaded from the backup file, so the next write puts the
	// recovered keys back into the live file.
	private bool _savePending;

	private StateLoadStatus? _loadStatus;

	private readonly object _lock = new();

	public StateManager(
		IKeyValueSerializer stateSerializer,
		IApplicationConstants applicationConstants,
		IFileSystem fileSystem)
	{
		_keyValueSerializer = stateSerializer;
		_fileSystem = fileSystem;
		_stateFileName = applicationConstants.StateFilePath;
	}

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

	public int KeyCount
	{
		get
		{
			// EnsureLoaded replaces _state on another thread, so read the count of whatever was
			// current while holding the same lock as that replacement.
			lock (_lock)
			{
				return _state?.Count ?? 0;
			}
		}
	}

	public void AddKeyData(string key, string data)
	{
		if (key is null) { throw new ArgumentNullException(nameof(key)); }

		lock (_lock)
		{
			// A null path means Uninstall has run: writes are dropped and reads return empty.
			if (_stateFileName is null)
			{
				return;
			}

			var state = EnsureLoaded(_stateFileName);

			// Skip the write only when the cache already matches AND disk is known to match (no pending
			// failed save); otherwise a previous write that errored would be silently masked by an
			// in-memory cache that already shows the desired value.
			var normalizedValue = data ?? string.Empty;
			if (!_savePending && state.TryGetValue(key, out var existing) && existing == normalizedValue)
			{
				return;
			}

			state[key] = normalizedValue;
			Save(state, _stateFileName);
		}
	}

	public string GetKeyData(string key)
	{
		if (key is null) { throw new ArgumentNullException(nameof(key)); }

		lock (_lock)
		{
			if (_stateFileName is null)
			{
				return string.Empty;
			}

			var state = EnsureLoaded(_stateFileName);

			return state.TryGetValue(key, out var result)
				? result
				: string.Empty;
		}
	}

	public void RemoveKeyData(string key)
	{
		if (key is null) { throw new ArgumentNullException(nameof(key)); }

		lock (_lock)
		{
			if (_stateFileName is null)
			{
				return;
			}

			var state = EnsureLoaded(_stateFileName);

			// Removing an absent key writes nothing, even while a save is pending.
			if (!state.ContainsKey(key))
			{
				return;
			}

			state.Remove(key);
			Save(state, _stateFileName);
		}
	}

	// Uninstall deletes the state file, leaving the instance without a state path: it stops saving
	// and serves no values. Anything afterwards would otherwise re-save through the already-loaded
	// cache and put the file back.
	//
	// The side files are removed in the same pass because the recovery paths treat the backup as a
	// genuine state file: a leftover <file>.bak or .tmp would resurrect the uninstalled instance's
	// keys into the next load.
	public void Uninstall()
	{
		lock (_lock)
		{
			var stateFileName = _stateFileName;
			if (stateFileName is null)
			{
				return;
			}

			// Cleared before any delete so that a delete failure still leaves the instance unable
			// to write the file back.
			_stateFileName = null;

			Exception? firstFailure = null;
			foreach (var suffix in new[] { string.Empty, KeyValueSerializer.BackupSuffix, KeyValueSerializer.TempSuffix, KeyValueSerializer.CorruptSuffix })
			{
				var path = stateFileName + suffix;
				try
				{
					if (_fileSystem.File.Exists(path))
					{
						_fileSystem.File.Delete(path);
					}
				}
				catch (Exception ex)
				{
					// Keep going: a locked .bak must not leave the .tmp (or vice versa) behind.
					firstFailure ??= ex;
				}
			}

			// The caller reports the failed cleanup; the cleared state path above is what keeps
			// the removed file from being written back.
			if (firstFailure is not null)
			{
				// Rethrows with the original stack trace, and only after every suffix has been
				// tried.
				ExceptionDispatchInfo.Capture(firstFailure).Throw();
			}
		}
	}

	private IDictionary<string, string> EnsureLoaded(string stateFileName)
	{
		if (_state is null)
		{
			// Loaded lazily once under the lock; later calls reuse the cached dictionary even if
			// the file changes.
			var loaded = _keyValueSerializer.Load(stateFileName);
			_state = loaded.State;
			_loadStatus = loaded.Status;

			// Keys recovered from the backup only exist in memory (the live file is gone or unreadable),
			// so the next write has to put them back.
			_savePending = loaded.Status is StateLoadStatus.RecoveredFromBackup
				or StateLoadStatus.CorruptRecoveredFromBackup;
		}

		return _state;
	}

	private void Save(IDictionary<string, string> state, string stateFileName)
	{
		// Returns false on any failure inside the chain (serializer error, I/O). The caller
		// leaves _state modified in memory, so flag the next AddKeyData to re-attempt the
		// save instead of trusting the cache blindly.
		_savePending = !_keyValueSerializer.SaveState(state, stateFileName);

		if (_savePending)
		{
			// Counts every failed write, including retries of the same pending change.
			_saveFailureCount++;
		}
	}
}
