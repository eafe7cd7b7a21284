/*
 * Builds dated log file names and deletes old dated files beyond a retention count.
 * GetLogFilePathForToday inserts the UTC date between the base name and its extension.
 * CleanupOldLogFiles lists files in the base path's directory that match the same pattern and
 * keeps only those whose middle segment parses as a yyyy-MM-dd date. It sorts them newest first
 * and deletes all but the newest logsToKeep files. Failures are reported through Trace warnings
 * rather than thrown, so callers only see a fallback path or a false result.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Abstractions;

namespace UiPath.Connected.Updater.Observability.Logging;

/// <summary>
/// Default <see cref="ILogRotationHelper"/> implementation. Produces <c>&lt;base&gt;.&lt;yyyy-MM-dd&gt;.&lt;ext&gt;</c>
/// filenames and prunes all but the most recent N rotated files (defaulting to 15, i.e. ~2 weeks of daily logs).
/// </summary>
public class LogRotationHelper : ILogRotationHelper
{
    /// <summary>
    /// Used when a caller omits the count, and also in place of any count below 1.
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
            // Null or whitespace input is returned as-is rather than throwing.
            return baseLogFilePath;
        }

        try
        {
            var directory = _fileSystem.Path.GetDirectoryName(baseLogFilePath);
            var fileNameWithoutExt = _fileSystem.Path.GetFileNameWithoutExtension(baseLogFilePath);
            // GetExtension returns the extension with its leading dot, so the dot is stripped here
            // to avoid doubling it. For example, "logs/app.txt" becomes
            // "logs/app.<yyyy-MM-dd>.txt". A base path with no extension yields a name that ends
            // in a dot.
            var extension = _fileSystem.Path.GetExtension(baseLogFilePath).TrimStart('.');

            var today = DateTime.UtcNow.ToString("yyyy-MM-dd");
            var datedFilename = $"{fileNameWithoutExt}.{today}.{extension}";

            return _fileSystem.Path.Combine(directory!, datedFilename);
        }
        catch (Exception ex)
        {
            Trace.TraceWarning("LogRotationHelper: Failed to generate dated log file path: " + ex.Message);
            // Any path error falls back to the undated base path.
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

        // A count of 0 or less does not mean delete everything; it falls back to 15.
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
                return false;
            }

            var fileNameWithoutExt = _fileSystem.Path.GetFileNameWithoutExtension(baseLogFilePath);
            var extension = _fileSystem.Path.GetExtension(baseLogFilePath).TrimStart('.');
            // For "app.txt" the pattern is "app.*.txt". This also matches names such as
            // "app.old.txt", which the date parse below filters out.
            var searchPattern = fileNameWithoutExt + ".*." + extension;

            var datedLogFiles = new List<(string Path, DateTime Date)>();
            foreach (var filePath in _fileSystem.Directory.EnumerateFiles(directory!, searchPattern))
            {
                if (TryExtractDateFromFileName(filePath, fileNameWithoutExt, extension, out var date))
                {
                    datedLogFiles.Add((filePath, date));
                }
            }

            // With 18 dated files and logsToKeep 15, the sort puts the newest first and Skip
            // leaves the 3 oldest files to delete. Files that fail to parse are never deleted.
            var filesToDelete = datedLogFiles
                .OrderByDescending(x => x.Date)
                .ToList()
                .Skip(logsToKeep);

            var deletedCount = 0;
            foreach (var (filePath, _) in filesToDelete)
            {
                try
                {
                    // A failed delete is logged and skipped, so the remaining files are still
                    // processed.
                    _fileSystem.File.Delete(filePath);
                    deletedCount++;
                    Trace.TraceInformation("LogRotationHelper: Deleted old log file: " + _fileSystem.Path.GetFileName(filePath));
                }
                catch (Exception ex)
                {
                    Trace.TraceWarning("LogRotationHelper: Failed to delete old log file " + filePath + ": " + ex.Message);
                }
            }

            // Also delete the undated base file.
            if (deletedCount > 0)
            {
                try
                {
                    if (_fileSystem.File.Exists(baseLogFilePath))
                    {
                        _fileSystem.File.Delete(baseLogFilePath);
                        deletedCount++;
                        Trace.TraceInformation("LogRotationHelper: Deleted undated log file: " + _fileSystem.Path.GetFileName(baseLogFilePath));
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceWarning("LogRotationHelper: Failed to delete undated log file " + baseLogFilePath + ": " + ex.Message);
                }
            }

            if (deletedCount > 0)
            {
                Trace.TraceInformation($"LogRotationHelper: Cleaned up {deletedCount} old log file(s).");
            }

            // True means the directory was listed and processed, even if some individual deletes
            // failed.
            return true;
        }
        catch (Exception ex)
        {
            Trace.TraceWarning("LogRotationHelper: Failed to cleanup old log files: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// GetFileNameWithoutExtension turns "app.&lt;yyyy-MM-dd&gt;.txt" into
    /// "app.&lt;yyyy-MM-dd&gt;". After a case-insensitive "app." prefix check, the rest must parse
    /// exactly as yyyy-MM-dd in the invariant culture. Any exception counts as no match.
    /// </summary>
    private bool TryExtractDateFromFileName(string filePath, string baseFileName, string extension, out DateTime date)
    {
        date = DateTime.MinValue;
        try
        {
            var actualFileName = _fileSystem.Path.GetFileNameWithoutExtension(filePath);
            if (!actualFileName.StartsWith(baseFileName + ".", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var datePart = actualFileName.Substring(baseFileName.Length + 1);
            return DateTime.TryParseExact(datePart, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
        }
        catch
        {
            return false;
        }
    }
}
