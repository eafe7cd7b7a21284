using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UiPath.Connected.Updater.Client.Telemetry;

namespace UiPath.Connected.MacOS.Updater.Shared;

/// <summary>
/// Deletes the pre-rename <c>~/Applications/UiPath Connected</c> install root once the product runs from
/// <c>~/Applications/UiPath</c>.
/// </summary>
/// <remarks>
/// A bare symlink at the old path is unlinked, never followed. A real directory is removed only when it carries
/// either an <c>Updater/</c> directory or the <c>.uipath-migrated</c> marker; a directory with neither is not our
/// install root and is left alone.
///
/// The root is first renamed to a quarantine name next to it and deleted from there, so a pass that is cut off
/// mid-delete leaves nothing at the old path; later passes sweep such quarantines up.
/// </remarks>
public sealed class LegacyRootCleanup
{
    public const string NewRootName = "UiPath";
    public const string LegacyRootName = "UiPath Connected";

    private const string UpdaterFolderName = "Updater";
    public const string MigratedMarkerName = ".uipath-migrated";
    private const string QuarantinePrefix = ".UiPath Connected.deleting.";
    private const int DeleteAttempts = 3;
    private const int LeftoversReported = 5;

    private static readonly TimeSpan LsofTimeout = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan DeleteRetryDelay = TimeSpan.FromSeconds(5);

    private readonly string _productRoot;
    private readonly Func<string, bool> _isBusy;
    private readonly ITelemetry? _telemetry;
    private readonly Action<TimeSpan> _sleep;

    /// <param name="productRoot">The product root the caller is running from.</param>
    /// <param name="isBusy">Whether something still uses a directory; a failure to run it is reported as busy (see <see cref="IsBusy"/>).</param>
    public LegacyRootCleanup(string productRoot, Func<string, bool> isBusy, ITelemetry? telemetry, Action<TimeSpan>? sleep = null)
    {
        _productRoot = productRoot;
        _isBusy = isBusy;
        _telemetry = telemetry;
        _sleep = sleep ?? Thread.Sleep;
    }

    public LegacyRootCleanupResult Run()
    {
        // Without trimming, ".../UiPath/" would give an empty file name and the pass would report
        // NotApplicable.
        string root = Path.TrimEndingDirectorySeparator(_productRoot);

        if (!string.Equals(Path.GetFileName(root), NewRootName, StringComparison.Ordinal))
        {
            return LegacyRootCleanupResult.NotApplicable;
        }

        // The legacy root sits beside the new one, e.g. ~/Applications/UiPath beside
        // ~/Applications/UiPath Connected.
        string apps = Path.GetDirectoryName(root)!;
        LegacyRootCleanupResult result;

        try
        {
            result = RunCore(apps, Path.Combine(apps, LegacyRootName));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Trace.TraceWarning($"LegacyRootCleanup: failed: {ex.Message}");
            result = LegacyRootCleanupResult.Failed;
        }

        // Only these outcomes emit telemetry. NotApplicable, Absent and NotOurs record nothing.
        if (result is LegacyRootCleanupResult.Busy or LegacyRootCleanupResult.Deleted or LegacyRootCleanupResult.Failed)
        {
            using Activity? activity = _telemetry?.StartActivity(
                "Updater.LegacyRootCleanup",
                ActivityKind.Internal,
                callerMemberName: "",
                sourceFilePath: "");

            activity?.SetTag("LegacyRootCleanup", result.ToString());
        }

        return result;
    }

    private LegacyRootCleanupResult RunCore(string apps, string legacy)
    {
        // The sweep runs on every pass. Its result replaces a plain Deleted, Absent or NotOurs
        // below, but the legacy path's own Busy or Failed takes precedence.
        LegacyRootCleanupResult? quarantine = SweepQuarantine(apps);

        // This is checked before Directory.Exists, which follows links. A link to a directory
        // would otherwise be treated as the root, and a dangling link would read as Absent and be
        // left behind.
        if (new DirectoryInfo(legacy).LinkTarget is not null)
        {
            if (!TryUnlink(legacy))
            {
                return LegacyRootCleanupResult.Failed;
            }

            return quarantine ?? LegacyRootCleanupResult.Deleted;
        }

        if (!Directory.Exists(legacy))
        {
            return quarantine ?? LegacyRootCleanupResult.Absent;
        }

        // Updater must be a real directory and the marker a regular file. Links to either do not
        // count.
        if (!IsRealDirectory(Path.Combine(legacy, UpdaterFolderName)) && !IsMigratedMarker(Path.Combine(legacy, MigratedMarkerName)))
        {
            Trace.TraceInformation($"LegacyRootCleanup: leaving {legacy} alone: no {UpdaterFolderName}/ or {MigratedMarkerName}, so not an install root");
            return quarantine ?? LegacyRootCleanupResult.NotOurs;
        }

        if (IsBusy(legacy))
        {
            return LegacyRootCleanupResult.Busy;
        }

        // Renaming first removes the old path in a single rename rather than one directory entry at a time.
        string target = Path.Combine(apps, QuarantinePrefix + Guid.NewGuid().ToString("N"));

        try
        {
            // Both paths share the same parent, so this is a rename, not a copy.
            Directory.Move(legacy, target);
        }
        catch (Exception ex)
        {
            Trace.TraceWarning($"LegacyRootCleanup: could not move {legacy} aside: {ex.Message}");
            return LegacyRootCleanupResult.Failed;
        }

        // Something can open a file in the tree in the same instant; moving it back keeps the root in service.
        if (IsBusy(target))
        {
            MoveBack(target, legacy);
            return LegacyRootCleanupResult.Busy;
        }

        if (!TryDeleteTree(target))
        {
            return LegacyRootCleanupResult.Failed;
        }

        Trace.TraceInformation($"LegacyRootCleanup: deleted {legacy}");

        return quarantine ?? LegacyRootCleanupResult.Deleted;
    }

    /// <summary>
    /// Deletes the tree, retrying a few times. After the last failed attempt it reports what is left and who holds
    /// it open; the diagnosis never runs on the healthy path.
    /// </summary>
    private bool TryDeleteTree(string path)
    {
        DateTime deleteStarted = DateTime.UtcNow;
        Exception? last = null;

        for (int attempt = 1; attempt <= DeleteAttempts; attempt++)
        {
            // The path is rechecked on every attempt, because it can be replaced by a link between
            // retries.
            if (new DirectoryInfo(path).LinkTarget is not null)
            {
                Trace.TraceWarning($"LegacyRootCleanup: {path} became a symbolic link; not following it");
                return false;
            }

            try
            {
                DeleteTree(path);

                if (attempt > 1)
                {
                    Trace.TraceInformation($"LegacyRootCleanup: deleted {path} on attempt {attempt}");
                }

                return true;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                last = ex;
                Trace.TraceInformation($"LegacyRootCleanup: delete attempt {attempt} of {path} failed: {ex.Message}");
            }

            // No wait follows the last attempt. With 3 attempts the waits add up to at most 2 × 5
            // s = 10 s.
            if (attempt < DeleteAttempts)
            {
                _sleep(DeleteRetryDelay);
            }
        }

        // deleteStarted is taken before the first attempt, so Age flags entries that were written
        // while the retries were running.
        Trace.TraceWarning($"LegacyRootCleanup: could not delete {path} after {DeleteAttempts} attempts: {last?.Message}; {DescribeLeftovers(path, deleteStarted)}");

        return false;
    }

    /// <summary>
    /// Removes the tree depth first. A symbolic link, at the top or anywhere inside, is never followed.
    /// </summary>
    private static void DeleteTree(string directory)
    {
        DirectoryInfo info = new(directory);

        if (info.LinkTarget is not null)
        {
            throw new IOException($"{directory} is a symbolic link; not following it");
        }

        foreach (string entry in Directory.GetFileSystemEntries(directory))
        {
            DirectoryInfo child = new(entry);

            // Only a real directory is recursed into; links and everything else are unlinked.
            if (child.LinkTarget is null && child.Exists)
            {
                DeleteTree(entry);
            }
            else
            {
                File.Delete(entry);
            }
        }

        // This delete is non-recursive. It throws if an entry appeared meanwhile, and
        // TryDeleteTree's retry loop catches that.
        Directory.Delete(directory, false);
    }

    /// <summary>
    /// Everything still under <paramref name="path"/>, with what is likely holding it open and whether each piece is
    /// from this delete or from something else. Runs only after a delete failed.
    /// </summary>
    private static string DescribeLeftovers(string path, DateTime deleteStartedUtc)
    {
        try
        {
            if (new DirectoryInfo(path).LinkTarget is not null)
            {
                return "it is a symbolic link, not inspected";
            }

            if (!Directory.Exists(path))
            {
                return "nothing left";
            }

            // A capped walk: some trees hold many thousands of entries.
            var leftovers = ListLeftovers(path, max: 10000);
            // The samples are the first 5 entries in walk order.
            string[] samples = leftovers.Take(LeftoversReported).Select(e => $"{Path.GetRelativePath(path, e)} ({Age(e, deleteStartedUtc)})").ToArray();

            // The count is capped at 10000, so "10000 entries" can mean more.
            return $"{leftovers.Count} entries left, e.g. {string.Join(", ", samples)}; open by: {ProcessesWithOpenFiles(path)}";
        }
        catch (Exception ex)
        {
            return $"leftovers unreadable: {ex.Message}";
        }
    }

    private static List<string> ListLeftovers(string root, int max)
    {
        var found = new List<string>();
        var pending = new Stack<string>();

        pending.Push(root);

        // The walk is depth-first through an explicit stack. It stops as soon as max entries are
        // collected, even partway through a directory.
        while (pending.Count > 0 && found.Count < max)
        {
            foreach (string entry in Directory.GetFileSystemEntries(pending.Pop()))
            {
                found.Add(entry);

                if (found.Count >= max)
                {
                    break;
                }

                DirectoryInfo child = new(entry);

                if (child.LinkTarget is null && child.Exists)
                {
                    pending.Push(entry);
                }
            }
        }

        return found;
    }

    /// <summary>
    /// Tells entries created after the delete started apart from older leftovers.
    /// </summary>
    private static string Age(string entry, DateTime deleteStartedUtc)
    {
        bool link = new FileInfo(entry).LinkTarget is not null;

        return link ? "symbolic link" : File.GetCreationTimeUtc(entry) > deleteStartedUtc ? "created after the delete started" : "older";
    }

    private static string ProcessesWithOpenFiles(string path)
    {
        try
        {
            // -F pc prints field lines per process, "p<pid>" and "c<command>". +D searches every
            // file under the path, and -nP skips host and port name lookups.
            var start = new ProcessStartInfo("/usr/sbin/lsof", ["-nP", "-w", "-F", "pc", "+D", path])
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };

            using Process? process = Process.Start(start);

            if (process is null)
            {
                return "unknown";
            }

            // Stdout is read before waiting, so a full pipe cannot keep lsof from exiting.
            Task<string> read = process.StandardOutput.ReadToEndAsync();

            // Each wait allows up to 60 s, so a hung lsof can cost up to 120 s before it is
            // killed.
            if (!process.WaitForExit(LsofTimeout) || !read.Wait(LsofTimeout))
            {
                try
                {
                    process.Kill(entireProcessTree: true);
                }
                catch (Exception)
                {
                }

                return "unknown (lsof timed out)";
            }

            var holders = ParseLsofProcesses(read.Result);

            return holders.Count is 0 ? "none" : string.Join(", ", holders);
        }
        catch (Exception ex)
        {
            return $"unknown ({ex.Message})";
        }
    }

    /// <summary>
    /// With <c>-F pc</c> each process starts with a <c>p&lt;pid&gt;</c> line followed by its <c>c&lt;command&gt;</c>
    /// line; each such pair becomes <c>&lt;pid&gt; &lt;command&gt;</c>.
    /// </summary>
    public static List<string> ParseLsofProcesses(string lsofFieldOutput)
    {
        var processes = new List<string>();
        string? currentPid = null;

        foreach (string line in lsofFieldOutput.Split('\n'))
        {
            // Other lines are ignored, and a c line seen before any p line is dropped. For
            // example, "p123\ncFinder\n" yields "123 Finder".
            if (line.StartsWith('p'))
            {
                currentPid = line[1..];
            }
            else if (line.StartsWith('c') && currentPid is not null)
            {
                processes.Add($"{currentPid} {line[1..]}");
            }
        }

        return processes;
    }

    private static void MoveBack(string quarantine, string legacy)
    {
        try
        {
            // A dangling link at the old path fails both Exists checks but still has a LinkTarget,
            // so it also counts as taken.
            if (Directory.Exists(legacy) || File.Exists(legacy) || new FileInfo(legacy).LinkTarget is not null)
            {
                Trace.TraceWarning($"LegacyRootCleanup: {quarantine} is in use but {legacy} is taken; leaving the quarantine in place");
                return;
            }

            Directory.Move(quarantine, legacy);

            Trace.TraceInformation($"LegacyRootCleanup: {legacy} came into use during the move; moved it back");
        }
        catch (Exception ex)
        {
            Trace.TraceWarning($"LegacyRootCleanup: could not move {quarantine} back to {legacy}: {ex.Message}");
        }
    }

    /// <remarks>
    /// A failed probe answers busy: the caller turns busy into deferral and retries on its next pass, so a cleanup
    /// whose probe fails never goes on to delete a directory something might have held open.
    /// </remarks>
    private bool IsBusy(string path)
    {
        try
        {
            return _isBusy(path);
        }
        catch (Exception ex)
        {
            Trace.TraceWarning($"LegacyRootCleanup: busy check failed for {path}, retrying later: {ex.Message}");
            return true;
        }
    }

    private static bool IsMigratedMarker(string path)
    {
        FileInfo info = new(path);

        return info.Exists && info.LinkTarget is null;
    }

    /// <summary>
    /// The name must be the prefix plus exactly 32 lowercase hex digits. Anything else at that
    /// prefix is never swept.
    /// </summary>
    private static bool IsQuarantineName(string name) =>
        name.Length == QuarantinePrefix.Length + 32
        && name.StartsWith(QuarantinePrefix, StringComparison.Ordinal)
        && name[QuarantinePrefix.Length..].All(c => char.IsAsciiHexDigitLower(c));

    private static bool IsRealDirectory(string path)
    {
        DirectoryInfo info = new(path);

        return info.Exists && info.LinkTarget is null;
    }

    private static bool TryUnlink(string path)
    {
        try
        {
            File.Delete(path);

            Trace.TraceInformation($"LegacyRootCleanup: removed symlink {path}");

            return true;
        }
        catch (Exception ex)
        {
            Trace.TraceWarning($"LegacyRootCleanup: could not remove symlink {path}: {ex.Message}");

            return false;
        }
    }

    /// <summary>
    /// Removes quarantines left behind by an earlier pass, for example one that was cut off mid-delete or whose tree
    /// was held open through every retry of <see cref="TryDeleteTree"/>.
    /// </summary>
    private LegacyRootCleanupResult? SweepQuarantine(string apps)
    {
        bool deferred = false, failed = false, removed = false;

        // The wildcard only narrows the listing; the exact checks follow below.
        foreach (string entry in Directory.EnumerateFileSystemEntries(apps, $"{QuarantinePrefix}*"))
        {
            // Entries that are links named like a quarantine are skipped, not followed.
            if (!IsQuarantineName(Path.GetFileName(entry)) || !IsRealDirectory(entry))
            {
                continue;
            }

            try
            {
                if (IsBusy(entry))
                {
                    deferred = true;
                    Trace.TraceInformation($"LegacyRootCleanup: {entry} is still in use; retrying later");
                    continue;
                }

                if (!TryDeleteTree(entry))
                {
                    failed = true;
                }
                else
                {
                    removed = true;
                    Trace.TraceInformation($"LegacyRootCleanup: deleted {entry}");
                }
            }
            catch (Exception ex)
            {
                failed = true;
                Trace.TraceWarning($"LegacyRootCleanup: could not delete {entry}: {ex.Message}");
            }
        }

        // Precedence is Failed, then Busy, then Deleted. Null means no quarantine needed any work.
        return failed ? LegacyRootCleanupResult.Failed
            : deferred ? LegacyRootCleanupResult.Busy
            : removed ? LegacyRootCleanupResult.Deleted
            : null;
    }

    /// <summary>
    /// Runs the cleanup until a pass ends with anything but busy or failed, waiting <paramref name="interval"/>
    /// between passes.
    /// </summary>
    public static Task RunUntilDoneAsync(LegacyRootCleanup cleanup, TimeSpan interval, CancellationToken ct) =>
        RunUntilDoneAsync(cleanup.Run, interval, ct);

    public static async Task RunUntilDoneAsync(Func<LegacyRootCleanupResult> run, TimeSpan interval, CancellationToken ct)
    {
        try
        {
            while (true)
            {
                LegacyRootCleanupResult result;

                try
                {
                    result = run();
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Trace.TraceWarning($"LegacyRootCleanup: run failed, retrying later: {ex.Message}");
                    result = LegacyRootCleanupResult.Failed;
                }

                // Busy and Failed loop again after the interval. Every other result ends the loop.
                if (result is LegacyRootCleanupResult.NotApplicable or LegacyRootCleanupResult.Absent
                    or LegacyRootCleanupResult.Deleted or LegacyRootCleanupResult.NotOurs)
                {
                    break;
                }

                // Cancelling during the delay ends the loop through the catch below.
                await Task.Delay(interval, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Shutdown. The next session runs the same pass again.
        }
    }

    /// <summary>
    /// Whether any process runs an executable from under <paramref name="root"/>, read from lsof's <c>txt</c> entries.
    /// </summary>
    /// <remarks>
    /// A failure to run the probe is reported as busy: the caller already defers to a later pass when busy, so an
    /// unreadable answer defers instead of going on to delete a directory something might have held open.
    /// </remarks>
    public static bool AnyProcessRunsFrom(string root)
    {
        // The probe scans every process system-wide. -d txt limits the output to executable and
        // mapped-file entries, and -F n prints each name as an "n<path>" line.
        var start = new ProcessStartInfo("/usr/sbin/lsof", $"-nP -w -d txt -F n")
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };

        using Process? process = Process.Start(start);

        if (process is null)
        {
            return true;
        }

        Task<string> read = process.StandardOutput.ReadToEndAsync();

        if (!process.WaitForExit(LsofTimeout) || !read.Wait(LsofTimeout))
        {
            try
            {
                process.Kill(entireProcessTree: true);
            }
            catch (Exception)
            {
            }

            return true;
        }

        string output = read.Result;

        // Empty output is treated like a failed probe and answers busy.
        return string.IsNullOrEmpty(output) || AnyTxtUnder(output, root);
    }

    public static bool AnyTxtUnder(string lsofFieldOutput, string root)
    {
        // The trailing "/" keeps "/a/UiPath Connected" from matching "/a/UiPath Connected2/x".
        string prefix = "n" + Path.TrimEndingDirectorySeparator(root) + "/";

        return lsofFieldOutput.Split('\n').Any(line => line.StartsWith(prefix, StringComparison.Ordinal));
    }
}
