/*
 * Writes trace output to a daily log file and reopens it when the UTC date from GetCurrentDateUtc
 * changes. Each write path takes _lockObject and calls EnsureLogFile first. EnsureLogFile closes
 * the current writer, asks the ILogRotationHelper for today's path, lets it prune old files, then
 * opens the new stream in append mode. A failed open is swallowed, so messages are dropped while
 * _writer is null and the next write tries again. Dispose closes the file once, and after it
 * EnsureLogFile does nothing.
 */
using System.Diagnostics;
using System.IO.Abstractions;

namespace UiPath.Connected.Updater.Observability.Logging;

/// <summary>
/// File logging listener for shared trace infrastructure. Timestamps every event, rotates to a
/// new file at UTC day boundaries so daily support logs retain exactly one logical day.
/// </summary>
public class FileLoggingListener : TraceListener
{
    private readonly string _baseLogFilePath;
    private readonly IFileSystem _fileSystem;
    private readonly ILogRotationHelper _logRotationHelper;
    private readonly int _logsToKeep;

    private StreamWriter? _writer;
    private Stream? _fileStream;
    /// <summary>
    /// The date the open file belongs to; each write compares it with GetCurrentDateUtc to decide
    /// on a rollover.
    /// </summary>
    private DateTime _currentDate;
    private readonly object _lockObject = new();
    private bool _disposed;

    public FileLoggingListener(
        string baseLogFilePath,
        IFileSystem fileSystem,
        ILogRotationHelper logRotationHelper,
        int logsToKeep = 15)
    {
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        _logRotationHelper = logRotationHelper ?? throw new ArgumentNullException(nameof(logRotationHelper));
        _baseLogFilePath = baseLogFilePath;
        _logsToKeep = logsToKeep;
    }

    /// <summary>
    /// Writes the message as is, without the timestamp and level that WriteLine and TraceEvent add.
    /// </summary>
    public override void Write(string? message)
    {
        lock (_lockObject)
        {
            EnsureLogFile();
            _writer?.Write(message);
        }
    }

    public override void WriteLine(string? message)
    {
        lock (_lockObject)
        {
            EnsureLogFile();
            // A plain WriteLine carries no event type, so it is logged at Verbose level.
            _writer?.WriteLine(FormatLine(TraceEventType.Verbose, message));
        }
    }

    public override void TraceEvent(
        TraceEventCache? eventCache,
        string? source,
        TraceEventType eventType,
        int id,
        string? message)
    {
        lock (_lockObject)
        {
            EnsureLogFile();
            _writer?.WriteLine(FormatLine(eventType, message));
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && !_disposed)
        {
            lock (_lockObject)
            {
                // Re-checked inside the lock so two concurrent Dispose calls close the file only
                // once.
                if (!_disposed)
                {
                    CloseLogFile();
                    _disposed = true;
                }
            }
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// The current UTC date; overridable so a day rollover can be simulated.
    /// </summary>
    protected virtual DateTime GetCurrentDateUtc() => DateTime.UtcNow.Date;

    protected virtual string FormatLine(TraceEventType level, string? message)
        => $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff} [{level}]: {message ?? string.Empty}";

    private void EnsureLogFile()
    {
        if (_disposed) return;

        var today = GetCurrentDateUtc();
        // Fast path while a writer is open for the same day; a null writer, from a first write or
        // a failed open, forces another open attempt on every call.
        if (_writer is not null && today == _currentDate) return;

        try
        {
            // The previous day's stream is released before the next is opened; if either step
            // throws, _writer stays null and this message is lost.
            CloseLogFile();
            OpenLogFile();
        }
        catch (Exception)
        {
        }
    }

    private void OpenLogFile()
    {
        var logFilePath = _logRotationHelper.GetLogFilePathForToday(_baseLogFilePath);
        // Cleanup runs each time a file is opened, at the first write and at every day change,
        // before today's file exists.
        _logRotationHelper.CleanupOldLogFiles(_baseLogFilePath, _logsToKeep);

        var directory = _fileSystem.Path.GetDirectoryName(logFilePath);
        if (!_fileSystem.Directory.Exists(directory))
        {
            _fileSystem.Directory.CreateDirectory(directory!);
        }

        // Append keeps earlier lines when the same day's file is reopened; FileShare.ReadWrite
        // lets other processes read or write the file while it stays open.
        _fileStream = _fileSystem.FileStream.New(
            logFilePath,
            FileMode.Append,
            FileAccess.Write,
            FileShare.ReadWrite);
        // AutoFlush pushes each write through to the file stream right away instead of holding it
        // in the writer's buffer.
        _writer = new StreamWriter(_fileStream) { AutoFlush = true };
        _currentDate = GetCurrentDateUtc();
    }

    private void CloseLogFile()
    {
        if (_writer is not null)
        {
            try
            {
                _writer.Flush();
                _writer.Dispose();
            }
            catch (ObjectDisposedException)
            {
            }

            // Cleared even after an ObjectDisposedException, so the next EnsureLogFile opens a
            // fresh writer.
            _writer = null;
        }

        if (_fileStream is not null)
        {
            try
            {
                _fileStream.Dispose();
            }
            catch (ObjectDisposedException)
            {
            }

            _fileStream = null;
        }
    }
}
