/*
 * Persists a string-to-string dictionary as JSON and reads it back with recovery. Load reads the
 * live file with a short retry for sharing errors and parses it. If the file is missing,
 * unreadable or unparseable, Load falls back to the backup and reports through StateLoadStatus
 * which path produced the result. SaveState serializes the data, writes and flushes a temp file,
 * then swaps it in, returning false instead of throwing. Other state code uses the same suffix
 * constants to find and delete these side files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Runtime.Serialization.Json;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace UiPath.Connected.Updater.Core.StateManagement;

// State files have to survive an unclean shutdown.
//
// SaveState goes through <file>.tmp (fully written and flushed) and keeps the replaced file
// as <file>.bak, which Load prefers when the live file is gone or unparseable. Any corrupt data
// found at load time is preserved as <file>.corrupt.
internal class KeyValueSerializer : IKeyValueSerializer
{
	internal const string TempSuffix = ".tmp";
	internal const string BackupSuffix = ".bak";
	internal const string CorruptSuffix = ".corrupt";

	/// <summary>
	/// Time given to a transient <see cref="IOException"/> / <see cref="UnauthorizedAccessException"/>
	/// on a read before the next attempt. Antivirus and backup agents briefly
	/// hold sharing-blocked handles on files under heightened monitoring.
	/// </summary>
	private static readonly TimeSpan ReadRetryDelay = TimeSpan.FromMilliseconds(200);

	/// <summary>
	/// This count includes the first read: attempts 1 and 2 may sleep, so the worst case waits 2 ×
	/// 200 ms before the third failure propagates.
	/// </summary>
	private const int ReadAttempts = 3;
	private readonly IFileSystem _fileSystem;
	private readonly Microsoft.Extensions.Logging.ILogger<KeyValueSerializer> _logger;
	private readonly Action<TimeSpan> _sleep;

	public KeyValueSerializer(IFileSystem fileSystem, Microsoft.Extensions.Logging.ILogger<KeyValueSerializer> logger)
		: this(fileSystem, logger, Thread.Sleep)
	{
	}

	internal KeyValueSerializer(IFileSystem fileSystem, Microsoft.Extensions.Logging.ILogger<KeyValueSerializer> logger, Action<TimeSpan> sleep)
	{
		_fileSystem = fileSystem;
		_logger = logger;
		_sleep = sleep;
	}

	public IDictionary<string, string> LoadState(string filename)
	{
		return Load(filename).State;
	}

	public StateLoadResult Load(string filename)
	{
		// A leftover temp file means SaveState died before the rename.
		TryDelete(filename + TempSuffix);

		byte[] payload;
		try
		{
			payload = ReadWithRetry(filename);
		}
		catch (Exception ex) when (IsNotFound(ex))
		{
			// With no live file, the result is Missing with an empty dictionary if there is no
			// backup either, or RecoveredFromBackup if the backup parses.
			return LoadFromBackup(filename, StateLoadStatus.Missing, StateLoadStatus.RecoveredFromBackup);
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Failed to open {StateFile}", filename);
			// A read that still fails after the retries counts as corruption, but the file stays
			// in place because its content was never examined.
			return LoadFromBackup(filename, StateLoadStatus.Corrupt, StateLoadStatus.CorruptRecoveredFromBackup);
		}

		try
		{
			return new StateLoadResult(Deserialize(payload), StateLoadStatus.Loaded);
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Failed to parse {StateFile}", filename);
			// Moving the bad file aside means the next SaveState finds no live file and takes the
			// Move branch, so Replace does not overwrite the existing .bak.
			Quarantine(filename);
			return LoadFromBackup(filename, StateLoadStatus.Corrupt, StateLoadStatus.CorruptRecoveredFromBackup);
		}
	}

	private static bool IsNotFound(Exception ex)
	{
		return ex is FileNotFoundException || ex is DirectoryNotFoundException;
	}

	private byte[] ReadWithRetry(string filename)
	{
		// A transient IOException / UnauthorizedAccessException is given a short grace period
		// before it is treated as the file being unusable; any other failure propagates at
		// once.
		for (var attempt = 1; ; attempt++)
		{
			try
			{
				// FileNotFoundException and DirectoryNotFoundException derive from IOException,
				// hence the IsNotFound exclusion: a missing file fails on the first attempt
				// instead of being retried.
				return _fileSystem.File.ReadAllBytes(filename);
			}
			catch (Exception e) when (attempt < ReadAttempts && !IsNotFound(e) && (e is IOException || e is UnauthorizedAccessException))
			{
				_sleep(ReadRetryDelay);
			}
		}
	}

	private void Quarantine(string filename)
	{
		var corruptFile = filename + CorruptSuffix;
		try
		{
			// File.Move fails when the destination exists, so an older .corrupt file is removed
			// first; only the latest corrupt copy is kept.
			TryDelete(corruptFile);
			_fileSystem.File.Move(filename, corruptFile);
		}
		catch (Exception e)
		{
			_logger.LogTrace(e, "Could not move {StateFile} to {CorruptFile}", filename, corruptFile);
		}
	}

	private StateLoadResult LoadFromBackup(string filename, StateLoadStatus whenNoBackup, StateLoadStatus whenRecovered)
	{
		var backupFile = filename + BackupSuffix;
		byte[] payload;
		try
		{
			payload = ReadWithRetry(backupFile);
		}
		catch (Exception ex) when (IsNotFound(ex))
		{
			if (whenNoBackup == StateLoadStatus.Corrupt)
			{
				_logger.LogError("{StateFile} is unreadable and no backup exists; starting with empty state", filename);
			}

			return new StateLoadResult(new Dictionary<string, string>(), whenNoBackup);
		}
		catch (Exception ex)
		{
			// A backup that exists but cannot be read or parsed always yields Corrupt, even when
			// the live file was simply missing; the backup itself is not quarantined.
			return BackupUnusable(filename, backupFile, ex);
		}

		try
		{
			var recovered = Deserialize(payload);
			_logger.LogWarning("{StateFile} is unusable; recovered {KeyCount} keys from {BackupFile}", filename, recovered.Count, backupFile);
			return new StateLoadResult(recovered, whenRecovered);
		}
		catch (Exception ex)
		{
			return BackupUnusable(filename, backupFile, ex);
		}
	}

	private StateLoadResult BackupUnusable(string filename, string backupFile, Exception ex)
	{
		_logger.LogError(ex, "{StateFile} is unusable and {BackupFile} is unreadable; starting with empty state", filename, backupFile);
		return new StateLoadResult(new Dictionary<string, string>(), StateLoadStatus.Corrupt);
	}

	public bool SaveState(IDictionary<string, string> state, string filename)
	{
		var tempFile = filename + TempSuffix;
		try
		{
			var payload = Serialize(state);

			using (var stream = _fileSystem.FileStream.New(tempFile, FileMode.Create, FileAccess.Write, FileShare.None))
			{
				stream.Write(payload, 0, payload.Length);
				stream.Flush(flushToDisk: true);
			}

			if (_fileSystem.File.Exists(filename))
			{
				// Replace moves the current file to .bak and the temp file into its place in one
				// call. Move is used on the first save because Replace needs an existing
				// destination.
				_fileSystem.File.Replace(tempFile, filename, filename + BackupSuffix);
			}
			else
			{
				_fileSystem.File.Move(tempFile, filename);
			}

			return true;
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Failed to save {StateFile}; the previous file is kept", filename);
			// Any failure, including one during serialization, leaves the live file as it was
			// because the swap is the last step; the partial temp file is removed.
			TryDelete(tempFile);
			return false;
		}
	}

	private void TryDelete(string path)
	{
		try
		{
			if (_fileSystem.File.Exists(path))
			{
				_fileSystem.File.Delete(path);
			}
		}
		catch (Exception e)
		{
			_logger.LogTrace(e, "Could not delete {File}", path);
		}
	}

	private static byte[] Serialize(IDictionary<string, string> state)
	{
		using (var stream = new MemoryStream())
		{
			// The serializer contract is Dictionary<string, string>, so whatever IDictionary
			// implementation arrives is copied into one first.
			CreateSerializer().WriteObject(stream, new Dictionary<string, string>(state));
			return stream.ToArray();
		}
	}

	private static Dictionary<string, string> Deserialize(byte[] payload)
	{
		using (var stream = new MemoryStream(payload))
		{
			// A JSON null payload deserializes to null; throwing here turns it into a parse
			// failure, so Load quarantines the file and tries the backup.
			return CreateSerializer().ReadObject(stream) as Dictionary<string, string>
				?? throw new InvalidDataException("State payload is not a key/value dictionary");
		}
	}

	private static DataContractJsonSerializer CreateSerializer()
	{
		return new DataContractJsonSerializer(typeof(Dictionary<string, string>));
	}
}
