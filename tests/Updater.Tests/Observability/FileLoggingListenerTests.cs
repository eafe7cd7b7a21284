/*
 * Checks that the file listener writes to a per-day file built from the configured path. It also
 * checks that pruning removes older dated logs down to the kept count and leaves alone a file
 * whose middle part is not a date.
 */
using System.Diagnostics;
using System.IO.Abstractions;
using UiPath.Connected.Updater.Observability.Logging;
using Xunit;

namespace Updater.Tests.Observability;

public class FileLoggingListenerTests
{
    [Fact]
    public void WritesTodaysFileAndKeepsOnlyTheNewestDatedFiles()
    {
        var folder = TestEnvironment.NewFolder("logs");
        foreach (var day in new[] { "2020-01-01", "2020-01-02", "2020-01-03" })
        {
            // Three old dated logs. With logsToKeep 2, the two newest of them stay next to today's
            // file, so only 2020-01-01 is removed.
            File.WriteAllText(Path.Combine(folder, $"updater.{day}.log"), "old");
        }
        // The name fits the prefix and extension but holds no date, and it must survive pruning.
        File.WriteAllText(Path.Combine(folder, "updater.notes.log"), "not a dated log");

        var fileSystem = new FileSystem();
        using (var listener = new FileLoggingListener(Path.Combine(folder, "updater.log"), fileSystem, new LogRotationHelper(fileSystem), logsToKeep: 2))
        {
            listener.TraceEvent(null, "test", TraceEventType.Warning, 0, "first line");
            // A bare WriteLine has no event type and is expected to be logged as Verbose.
            listener.WriteLine("second line");
        }

        var today = Path.Combine(folder, $"updater.{DateTime.UtcNow:yyyy-MM-dd}.log");
        var lines = File.ReadAllLines(today);
        Assert.Contains("[Warning]: first line", lines[0]);
        Assert.Contains("[Verbose]: second line", lines[1]);
        Assert.Equal(new[] { "updater.2020-01-02.log", "updater.2020-01-03.log", Path.GetFileName(today), "updater.notes.log" },
            Directory.GetFiles(folder).Select(Path.GetFileName).Order().ToArray());
    }
}
