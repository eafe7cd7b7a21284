/*
 * A trace listener that appends each message to a dated log file and rotates to a new file when
 * the day changes. Every Write, WriteLine and TraceEvent call takes one lock and first runs
 * EnsureLogFile. EnsureLogFile reopens the file when no writer is open or the current UTC date
 * differs from the date of the open file. Opening asks the rotation helper for today's dated path
 * and also prunes old files, so cleanup happens on the first write and on each day change. Open
 * failures are swallowed, and writes are then dropped until a later call opens the file.
 */
using System.Diagnostics;
using System.IO.Abstractions;

namespace UiPath.Connected.Updater.Observability.Logging;

/// <summary>
/// A <see cref="TraceListener"/> that writes trace output to a file, automatically rotating
/// to a new <c>&lt;base&gt;.yyyy-MM-dd.&lt;ext&gt;</c> file whenever the UTC date changes and
/// pruning older files per the supplied <see cref="ILogRotationHelper"/>.
/// </summary>
public class FileLoggingListener : TraceListener
{
    /// <summary>
    /// This is the undated path; it goes to the rotation helper, which builds the dated file name
    /// from it.
    /// </summary>
    private readonly string _baseLogFilePath;
    private readonly IFileSystem _fileSystem;
    private readonly ILogRotationHelper _logRotationHelper;
    /// <summary>
    /// This value is passed unchanged to CleanupOldLogFiles, which replaces any value below 1 with
    /// its default.
    /// </summary>
    private readonly int _logsToKeep;
    /// <summary>
    /// Guards the writer, stream, current date and disposed flag, so a reopen never runs
    /// interleaved with a write from another thread.
    /// </summary>
    private readonly object _lockObject = new();

    private StreamWriter? _writer;
    private System.IO.Stream? _fileStream;
    /// <summary>
    /// This is the day the open file belongs to; when GetCurrentDateUtc returns a different day,
    /// the next write closes the file and reopens it.
    /// </summary>
    private DateTime _currentDate;
    private bool _disposed;

    public FileLoggingListener(
        string baseLogFilePath,
        IFileSystem fileSystem,
        ILogRotationHelper logRotationHelper,
        int logsToKeep = LogRotationHelper.DefaultLogsToKeep)
    {
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        _logRotationHelper = logRotationHelper ?? throw new ArgumentNullException(nameof(logRotationHelper));
        _baseLogFilePath = baseLogFilePath;
        _logsToKeep = logsToKeep;
    }

    public override void Write(string? message)
    {
        lock (_lockObject)
        {
            EnsureLogFile();
            // Writes raw text with no timestamp or level, unlike WriteLine. It does nothing while
            // _writer is null after a failed open.
            _writer?.Write(message);
        }
    }

    public override void WriteLine(string? message)
    {
        lock (_lockObject)
        {
            EnsureLogFile();
            // Lines written without an explicit event type are labelled Verbose.
            _writer?.WriteLine(FormatLine(TraceEventType.Verbose, message));
        }
    }

    public override void TraceEvent(
        TraceEventCache? eventCache,
        string source,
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
        // The outer test skips the lock once disposal has happened. The inner test under the lock
        // stops two concurrent Dispose calls from both closing the file.
        if (disposing && !_disposed)
        {
            lock (_lockObject)
            {
                if (!_disposed)
                {
                    CloseLogFile();
                    _disposed = true;
                }
            }
        }

        base.Dispose(disposing);
    }

    /// <summary>Returns today's UTC date. Virtual so derived types can override it.</summary>
    protected virtual DateTime GetCurrentDateUtc() => DateTime.UtcNow.Date;

    /// <summary>Formats a trace line. Virtual so derived types can override it.</summary>
    protected virtual string FormatLine(TraceEventType level, string? message)
    {
        var timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff");
        return $"{timestamp} [{level}]: {message ?? string.Empty}";
    }

    private void EnsureLogFile()
    {
        if (_disposed)
        {
            // After disposal, writes become no-ops instead of reopening the file.
            return;
        }

        var today = GetCurrentDateUtc();
        if (_writer != null && today == _currentDate)
        {
            return;
        }

        try
        {
            // Closing first releases the previous day's handle. If opening then throws, _writer
            // stays null and every later write tries to open again.
            CloseLogFile();
            OpenLogFile();
        }
        catch (Exception)
        {
            // Intentionally swallowed.
        }
    }

    private void OpenLogFile()
    {
        var logFilePath = _logRotationHelper.GetLogFilePathForToday(_baseLogFilePath);
        _logRotationHelper.CleanupOldLogFiles(_baseLogFilePath, _logsToKeep);

        var directoryPath = _fileSystem.Path.GetDirectoryName(logFilePath);
        if (!_fileSystem.Directory.Exists(directoryPath))
        {
            _fileSystem.Directory.CreateDirectory(directoryPath!);
        }

        // Append mode keeps lines from earlier runs on the same day, and ReadWrite sharing lets
        // other handles open the file while it is held.
        _fileStream = _fileSystem.FileStream.New(
            logFilePath,
            FileMode.Append,
            FileAccess.Write,
            FileShare.ReadWrite);

        // AutoFlush pushes each line to the file stream immediately instead of buffering it until
        // close.
        _writer = new StreamWriter(_fileStream) { AutoFlush = true };
        _currentDate = GetCurrentDateUtc();
    }

    private void CloseLogFile()
    {
        if (_writer != null)
        {
            try
            {
                _writer.Flush();
                _writer.Dispose();
            }
            catch (ObjectDisposedException)
            {
                // ignore
            }

            // The field is cleared even when Flush or Dispose threw, so EnsureLogFile sees no
            // writer and reopens the file.
            _writer = null;
        }

        if (_fileStream != null)
        {
            try
            {
                _fileStream.Dispose();
            }
            catch (ObjectDisposedException)
            {
                // ignore
            }

            _fileStream = null;
        }
    }
}
