using System.Diagnostics;
using System.IO.Abstractions;
using UiPath.Connected.Updater.Observability;
using UiPath.Connected.Updater.Observability.Logging;

namespace UiPath.Connected.Updater.Core;

/// <summary>
/// Updater-local <see cref="FileLoggingListener"/>. Stamps each emitted line in the
/// "yyyy-MM-dd HH:mm:ss.fff [version] [LEVEL]: message" shape and writes an assembly
/// version header once per UTC day before the first line written through this listener.
/// When no version is given, lines use the "yyyy-MM-dd HH:mm:ss.fff [LEVEL]: message" shape.
/// </summary>
internal sealed class UpdaterFileLoggingListener : FileLoggingListener
{
    /// <summary>
    /// Null when the caller passed an empty or whitespace version, which drops the [version]
    /// bracket from every line.
    /// </summary>
    private readonly string _version;
    private readonly Func<DateTime> _utcToday;
    private readonly object _headerLock = new();
    /// <summary>
    /// Day for which the header has already been written; MinValue means no header yet, so the
    /// first write of any day always triggers one.
    /// </summary>
    private DateTime _headerWrittenFor = DateTime.MinValue;

    public UpdaterFileLoggingListener(
        string baseLogFilePath,
        string version,
        IFileSystem fileSystem,
        ILogRotationHelper logRotationHelper,
        int logsToKeep = 15,
        Func<DateTime>? utcToday = null)
        : base(baseLogFilePath, fileSystem, logRotationHelper, logsToKeep)
    {
        _utcToday = utcToday ?? (() => DateTime.UtcNow.Date);
        // Empty/whitespace version strings render identically to a missing version
        // ([LEVEL]), so collapse them up front rather than treating each one as
        // a separate branch in FormatLine.
        _version = string.IsNullOrWhiteSpace(version) ? null : version;
    }

    /// <summary>
    /// Claims the day under the lock and then writes outside it, so concurrent writers on the same
    /// day emit exactly one header, though another thread's line may land before it.
    /// </summary>
    private void EnsureHeader()
    {
        var today = GetCurrentDateUtc();
        lock (_headerLock)
        {
            if (_headerWrittenFor == today)
            {
                return;
            }
            _headerWrittenFor = today;
        }

        // Calls base.TraceEvent directly rather than the override, which would re-enter
        // EnsureHeader; the day is already claimed, so that re-entry would only return early.
        base.TraceEvent(
            eventCache: null!,
            source: string.Empty,
            eventType: TraceEventType.Information,
            id: 0,
            message: AssemblyVersionInfo.FormatAssemblyVersions());
    }

    public override void Write(string message)
    {
        EnsureHeader();
        base.Write(message);
    }

    public override void WriteLine(string message)
    {
        EnsureHeader();
        base.WriteLine(message);
    }

    public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
    {
        EnsureHeader();
        base.TraceEvent(eventCache, source, eventType, id, message);
    }

    /// <summary>
    /// Header rollover follows the injected clock, so a test can advance the day without waiting
    /// for midnight.
    /// </summary>
    protected override DateTime GetCurrentDateUtc() => _utcToday();

    /// <summary>
    /// The timestamp reads DateTime.UtcNow directly, not the injected clock, so only the header
    /// date is controllable in tests.
    /// </summary>
    protected override string FormatLine(TraceEventType level, string message)
    {
        // UTC timestamp with millisecond granularity, followed by the optional [version] bracket.
        var ts = $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff}";
        var versionPrefix = _version is null ? string.Empty : $" [{_version}]";
        return $"{ts}{versionPrefix} [{level}]: {message ?? string.Empty}";
    }
}
