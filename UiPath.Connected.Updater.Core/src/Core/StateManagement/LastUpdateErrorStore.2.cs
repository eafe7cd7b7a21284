/*
 * Keeps one update failure record as a JSON string under a single state key. Read parses the value
 * and treats an absent, unreadable or code-less value as no record. RecordFailure keeps the first
 * failure per platform version, and Clear removes the key.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using UiPath.Connected.Updater.Core.Time;

namespace UiPath.Connected.Updater.Core.StateManagement;

/// <summary>
/// State-file backed <see cref="ILastUpdateErrorStore"/>.
///
/// The record is stored as a single key in the state file, so it shares that file's write
/// path. See KeyValueSerializer.
/// </summary>
internal sealed class LastUpdateErrorStore : ILastUpdateErrorStore
{
	private const string RecordKey = "LAST_UPDATE_ERROR";

	private readonly IStateManager _stateManager;
	private readonly ITimeProvider _timeProvider;

	public LastUpdateErrorStore(IStateManager stateManager, ITimeProvider timeProvider)
	{
		_stateManager = stateManager;
		_timeProvider = timeProvider;
	}

	public LastUpdateError? Read()
	{
		var raw = _stateManager.GetKeyData(RecordKey);
		if (string.IsNullOrEmpty(raw))
		{
			return null;
		}

		try
		{
			var serializer = new DataContractJsonSerializer(typeof(LastUpdateErrorDto));
			using var stream = new MemoryStream(Encoding.UTF8.GetBytes(raw));

			if (serializer.ReadObject(stream) is not LastUpdateErrorDto dto || string.IsNullOrEmpty(dto.Code))
			{
				return null;
			}

			// Missing text and version become empty strings, and a missing or empty timestamp
			// becomes null.
			return new LastUpdateError(dto.Code, dto.Text ?? string.Empty, dto.PlatformVersion ?? string.Empty, EmptyToNull(dto.FailedAtUtc));
		}
		catch (Exception)
		{
			// An unreadable stored value is treated as no record.
			return null;
		}
	}

	public void RecordFailure(string code, string text, string platformVersion)
	{
		// Only the first failure per platform version is kept. With version 2.0 stored, another
		// 2.0 failure returns here and keeps the earlier code and time, while a 2.1 failure
		// overwrites it. A stored record that cannot be read comes back as null and is
		// overwritten.
		var existing = Read();
		if (existing is not null && existing.PlatformVersion == platformVersion)
		{
			return;
		}

		var dto = new LastUpdateErrorDto
		{
			Code = code,
			Text = text,
			PlatformVersion = platformVersion,
			FailedAtUtc = _timeProvider.UtcNow.ToString("O"),
		};

		var serializer = new DataContractJsonSerializer(typeof(LastUpdateErrorDto));
		using var stream = new MemoryStream();
		serializer.WriteObject(stream, dto);

		// The state manager writes each recorded failure to the state file at once.
		_stateManager.AddKeyData(RecordKey, Encoding.UTF8.GetString(stream.ToArray()));
	}

	public void Clear()
	{
		_stateManager.RemoveKeyData(RecordKey);
	}

	private static string? EmptyToNull(string? value) => string.IsNullOrEmpty(value) ? null : value;

	[DataContract]
	private sealed class LastUpdateErrorDto
	{
		[DataMember]
		public string? Code { get; set; }

		[DataMember]
		public string? Text { get; set; }

		[DataMember]
		public string? PlatformVersion { get; set; }

		[DataMember]
		public string? FailedAtUtc { get; set; }
	}
}
