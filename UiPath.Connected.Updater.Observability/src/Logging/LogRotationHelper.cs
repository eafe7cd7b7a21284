/*
 * Builds a dated daily path from a base log path and deletes the oldest dated files beyond a
 * retention count, all through IFileSystem. Both methods split the base path into directory, file
 * name and dot-less extension in the same way. Because of that, the files cleanup looks for are
 * the ones GetLogFilePathForToday produces. Errors inside either method are caught and reported as
 * Trace warnings. The path method then falls back to the unchanged base path, and cleanup returns
 * false.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Abstractions;

namespace UiPath.Connected.Updater.Observability.Logging;

/// <summary>
/// Production <see cref="ILogRotationHelper"/>: dated daily log file paths and retention cleanup
/// through an injected file system.
/// </summary>
public class LogRotationHelper : ILogRotationHelper
{
    /// <summary>
    /// Also used in place of any logsToKeep below 1.
    /// </summary>
    public const int DefaultLogsToKeep = 15;
    private readonly IFileSystem _fileSystem;

    public LogRotationHelper(IFileSystem fileSystem)
    {
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
    }

    public string GetLogFilePathForToday(string baseLogFilePath)
    {
        if (string.IsNullOrWhiteSpace(baseLogFilePath))
        {
            Trace.TraceWarning("LogRotationHelper: Invalid base log file path provided.");
            return baseLogFilePath;
        }

        try
        {
            var directory = _fileSystem.Path.GetDirectoryName(baseLogFilePath);
            var fileNameWithoutExtension = _fileSystem.Path.GetFileNameWithoutExtension(baseLogFilePath);
            var extension = _fileSystem.Path.GetExtension(baseLogFilePath).TrimStart('.');

            // Files are dated in UTC, so the day boundary is UTC as well.
            var today = DateTime.UtcNow.ToString("yyyy-MM-dd");

            // For base "logs/app.log" this yields "logs/app.<yyyy-MM-dd>.log" in that format.
            var dailyFileName = $"{fileNameWithoutExtension}.{today}.{extension}";
            return _fileSystem.Path.Combine(directory, dailyFileName);
        }
        catch (Exception ex)
        {
            Trace.TraceWarning("LogRotationHelper: Failed to generate dated log file path: " + ex.Message);
            return baseLogFilePath;
        }
    }

    public bool CleanupOldLogFiles(string baseLogFilePath, int logsToKeep = DefaultLogsToKeep)
    {
        if (string.IsNullOrWhiteSpace(baseLogFilePath))
        {
            Trace.TraceWarning("LogRotationHelper: Invalid base log file path provided for cleanup.");
            return false;
        }

        if (logsToKeep < 1)
        {
            Trace.TraceWarning($"LogRotationHelper: Invalid logsToKeep value ({logsToKeep}). Using default: {DefaultLogsToKeep}");
            logsToKeep = DefaultLogsToKeep;
        }

        try
        {
            var directory = _fileSystem.Path.GetDirectoryName(baseLogFilePath);
            if (!_fileSystem.Directory.Exists(directory))
            {
                // A missing directory ends cleanup before any listing. With FileLoggingListener
                // this happens on the first open, because that listener creates the directory only
                // after cleanup.
                return false;
            }

            var fileNameWithoutExtension = _fileSystem.Path.GetFileNameWithoutExtension(baseLogFilePath);
            var extension = _fileSystem.Path.GetExtension(baseLogFilePath).TrimStart('.');
            // For "app.log" the pattern is "app.*.log", which also matches undated names such as
            // "app.old.log"; TryExtractDateFromFileName filters those out.
            var searchPattern = fileNameWithoutExtension + ".*." + extension;

            var deletedCount = 0;

            var datedFiles = new List<(string FilePath, DateTime Date)>();

            foreach (var file in _fileSystem.Directory.EnumerateFiles(directory!, searchPattern, SearchOption.TopDirectoryOnly))
            {
                if (TryExtractDateFromFileName(file, fileNameWithoutExtension, extension, out var date))
                {
                    datedFiles.Add((file, date));
                }
            }

            // Newest first, and the first logsToKeep entries survive: 17 dated files with
            // logsToKeep 15 lose the 2 oldest.
            var filesToDelete = datedFiles
                .OrderByDescending(x => x.Date)
                .ToList()
                .Skip(logsToKeep)
                .ToList();

            foreach (var (filePath, _) in filesToDelete)
            {
                try
                {
                    // A failed delete is logged and the loop continues; only successful deletes
                    // are counted.
                    _fileSystem.File.Delete(filePath);
                    deletedCount++;
                    Trace.TraceInformation("LogRotationHelper: Deleted old log file: " + _fileSystem.Path.GetFileName(filePath));
                }
                catch (Exception ex)
                {
                    Trace.TraceWarning($"LogRotationHelper: Failed to delete old log file {filePath}: {ex.Message}");
                }
            }

            // Once dated files are being pruned, a leftover undated log file is no longer
            // written to and is removed as well.
            if (deletedCount > 0)
            {
                try
                {
                    // The undated base file is removed only in a run that deleted at least one
                    // dated file.
                    if (_fileSystem.File.Exists(baseLogFilePath))
                    {
                        _fileSystem.File.Delete(baseLogFilePath);
                        deletedCount++;
                        Trace.TraceInformation($"LogRotationHelper: Deleted undated log file: {_fileSystem.Path.GetFileName(baseLogFilePath)}");
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceWarning($"LogRotationHelper: Failed to delete undated log file {baseLogFilePath}: {ex.Message}");
                }
            }

            if (deletedCount > 0)
            {
                Trace.TraceInformation($"LogRotationHelper: Cleaned up {deletedCount} old log file(s).");
            }

            // True whenever the scan ran, even if nothing was deleted.
            return true;
        }
        catch (Exception ex)
        {
            Trace.TraceWarning("LogRotationHelper: Failed to cleanup old log files: " + ex.Message);
            return false;
        }
    }

    private bool TryExtractDateFromFileName(string filePath, string baseFileName, string extension, out DateTime date)
    {
        date = DateTime.MinValue;

        try
        {
            // Only the last extension is stripped, so "app.<date>.log" gives "app.<date>".
            // Everything after "app." must then parse exactly as yyyy-MM-dd. A name with extra
            // text after the date never parses and is never deleted.
            var fileName = _fileSystem.Path.GetFileNameWithoutExtension(filePath);
            var prefix = baseFileName + ".";

            if (!fileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var datePart = fileName.Substring(baseFileName.Length + 1);
            return DateTime.TryParseExact(datePart, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
        }
        catch
        {
            return false;
        }
    }
}
