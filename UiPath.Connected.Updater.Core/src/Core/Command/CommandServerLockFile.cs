using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace UiPath.Connected.Updater.Core.Command;

// Lock file named after the pipe. The OS file lock is the whole liveness check, so there is
// no pid to track and nothing to sweep on startup.
internal static class CommandServerLockFile
{
    internal static readonly TimeSpan DefaultWait = TimeSpan.FromSeconds(30);
    internal static readonly TimeSpan DefaultPoll = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// A rooted pipe name gets ".lock" appended in place; any other goes in the temp folder, e.g.
    /// "abc" becomes "&lt;temp&gt;/abc.lock".
    /// </summary>
    internal static string GetPath(string pipeName)
        => Path.IsPathRooted(pipeName)
            ? pipeName + ".lock"
            : Path.Combine(Path.GetTempPath(), pipeName + ".lock");

    // Retries while another server releases. Returns null when the wait is exhausted; the caller
    // then starts without the lock rather than not at all.
    internal static FileStream TryAcquire(string path, TimeSpan wait, TimeSpan poll)
    {
        var stopwatch = Stopwatch.StartNew();
        while (true)
        {
            try
            {
                // FileShare.None is the lock itself: while another handle is open this throws
                // IOException. The file is never deleted, only held open.
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException e) when (!(e is DirectoryNotFoundException) && !(e is PathTooLongException))
            {
                // A missing directory or overlong path will not clear by waiting, so those
                // propagate. With the defaults, 30 s at 250 ms gives about 120 attempts.
                if (stopwatch.Elapsed >= wait)
                {
                    return null;
                }
                Thread.Sleep(poll);
            }
        }
    }
}
