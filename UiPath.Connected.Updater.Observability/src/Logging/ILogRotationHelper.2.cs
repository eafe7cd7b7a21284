namespace UiPath.Connected.Updater.Observability.Logging;

/// <summary>
/// Abstraction for log-file rotation + retention. Filenames follow the pattern
/// <c>logs.yyyy-MM-dd.txt</c> — a new file begins each UTC day, and the oldest ones
/// are pruned once the configured retention cap is exceeded.
/// </summary>
public interface ILogRotationHelper
{
    /// <summary>
    /// Given <c>/some/dir/logs.txt</c>, return <c>/some/dir/logs.2025-01-17.txt</c>
    /// (substituting today's UTC date). Returns the input path unchanged if invalid.
    /// </summary>
    string GetLogFilePathForToday(string baseLogFilePath);

    /// <summary>
    /// Deletes rotated log files in the parent directory beyond the most recent
    /// <paramref name="logsToKeep"/>, plus any undated base file when something was deleted.
    /// Returns <c>true</c> only if cleanup fully inspected the directory (deletion may
    /// still have failed for individual files; those are logged, not returned).
    /// </summary>
    bool CleanupOldLogFiles(string baseLogFilePath, int logsToKeep = LogRotationHelper.DefaultLogsToKeep);
}
