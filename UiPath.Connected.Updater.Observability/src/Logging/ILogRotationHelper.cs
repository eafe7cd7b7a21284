namespace UiPath.Connected.Updater.Observability.Logging;

/// <summary>
/// Dated log file paths plus retention cleanup. <c>CleanupOldLogFiles</c> returns whether the
/// cleanup ran. The production implementation is <see cref="LogRotationHelper"/>.
/// </summary>
public interface ILogRotationHelper
{
    string GetLogFilePathForToday(string baseLogFilePath);

    /// <summary>
    /// A call through this interface uses this default of 15, matching
    /// LogRotationHelper.DefaultLogsToKeep.
    /// </summary>
    bool CleanupOldLogFiles(string baseLogFilePath, int logsToKeep = 15);
}
