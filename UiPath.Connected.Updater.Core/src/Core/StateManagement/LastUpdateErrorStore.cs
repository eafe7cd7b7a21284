/*
 * Keeps the last failed update as one JSON string under a single key of the shared state manager.
 * Read parses that string and returns null for an empty value, a parse failure or a record without
 * a code. It fills missing text and version with empty strings. RecordFailure reads first and
 * skips the write when the stored record has the same platform version, so the first failure and
 * its time are kept for each version. Clear removes the key.
 */
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using UiPath.Connected.Updater.Core.Time;

namespace UiPath.Connected.Updater.Core.StateManagement;

/// <summary>
/// Reads and writes <see cref="LastUpdateError"/> through the shared state file.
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

    /// <returns>The recorded failure, or <c>null</c> when none is recorded or it cannot be read.</returns>
    public LastUpdateError? Read()
    {
        string json = _stateManager.GetKeyData(RecordKey);

        if (string.IsNullOrEmpty(json))
        {
            return null;
        }

        try
        {
            var serializer = new DataContractJsonSerializer(typeof(LastUpdateErrorDto));
            using var stream = new MemoryStream(Encoding.UTF8.GetBytes(json));

            // Code is the one required field. A record without it is treated as no record.
            if (serializer.ReadObject(stream) is not LastUpdateErrorDto dto
                || string.IsNullOrEmpty(dto.Code))
            {
                return null;
            }

            return new LastUpdateError(
                dto.Code,
                dto.Text ?? string.Empty,
                dto.PlatformVersion ?? string.Empty,
                EmptyToNull(dto.FailedAtUtc));
        }
        catch (Exception)
        {
            // Any exception counts as no record, so a damaged stored value never stops the caller.
            return null;
        }
    }

    /// Records a failure, keeping the first record for a platform version.
    public void RecordFailure(string code, string text, string platformVersion)
    {
        var existing = Read();
        // The exact string comparison means only a different version string replaces the stored
        // record.
        if (existing is not null && existing.PlatformVersion == platformVersion)
        {
            return;
        }

        // The "O" format writes the UTC time as an ISO-8601 round-trip string with fractional
        // seconds.
        var record = new LastUpdateErrorDto
        {
            Code = code,
            Text = text,
            PlatformVersion = platformVersion,
            FailedAtUtc = _timeProvider.UtcNow.ToString("O"),
        };

        var serializer = new DataContractJsonSerializer(typeof(LastUpdateErrorDto));
        using var stream = new MemoryStream();
        serializer.WriteObject(stream, record);

        // AddKeyData returns nothing, so a failed save of the state file is not reported here.
        _stateManager.AddKeyData(RecordKey, Encoding.UTF8.GetString(stream.ToArray()));
    }

    /// Clears the record once an update completes.
    public void Clear() => _stateManager.RemoveKeyData(RecordKey);

    private static string? EmptyToNull(string? value) =>
        string.IsNullOrEmpty(value) ? null : value;

    /// <summary>
    /// The DataMember property names become the JSON member names, so renaming them would stop
    /// existing records from being read back.
    /// </summary>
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
