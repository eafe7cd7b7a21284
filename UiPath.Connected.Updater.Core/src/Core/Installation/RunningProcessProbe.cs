using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace UiPath.Connected.Updater.Core.Installation;

/// <summary>
/// The production <see cref="IRunningProcessProbe"/>: a running image counts only when its on-disk
/// path lies under one of the given directories (the path as handed in, plus — on Unix — its
/// canonical form, because a running image's path may be reported with symlinks resolved, so a
/// directory handed in through a symlink would otherwise be matched against the wrong spelling of
/// the tree). The process list is captured anew on each check.
/// </summary>
internal sealed class RunningProcessProbe : IRunningProcessProbe
{
    private readonly Func<IEnumerable<string>> _runningImages;
    
    /// <summary>
    /// Resolves a path through the OS's own symlink resolution. Only called where a symlink in the
    /// path can change which tree a running image is matched against — i.e. on Unix.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern IntPtr realpath(string path, IntPtr resolved);
    
    /// <summary>Frees the buffer realpath allocates when its caller passes none.</summary>
    [DllImport("libc")]
    private static extern void free(IntPtr ptr);

    public RunningProcessProbe() : this(ListRunningImages) { }

    internal RunningProcessProbe(Func<IEnumerable<string>> runningImages) => _runningImages = runningImages;

    /// <summary>
    /// Returns false only when the check itself failed, leaving running false; true means running
    /// holds a real answer.
    /// </summary>
    public bool TryAnyRunningFrom(string directory, out bool running)
    {
        running = false;
        try
        {
            // The trailing separator keeps "/opt/app" from matching an image under "/opt/app2/".
            var trees = new List<string> { WithSeparator(directory) };
            var canonical = RealPath(directory);
            // The canonical spelling is added only when it differs, so an unchanged path is not
            // matched twice.
            if (canonical != null && !string.Equals(canonical, directory, StringComparison.Ordinal))
            {
                trees.Add(WithSeparator(canonical));
            }
            foreach (var file in _runningImages())
            {
                // Entries whose image could not be read are null and never match.
                if (file != null && trees.Exists(p => file.StartsWith(p, StringComparison.Ordinal)))
                {
                    running = true;
                    // The first match settles the answer, so the rest of the list is not scanned.
                    return true;
                }
            }

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Every trailing separator is trimmed before one is appended, so "/opt/app//" becomes
    /// "/opt/app/".
    /// </summary>
    private static string WithSeparator(string path) => path.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

    private static IEnumerable<string> ListRunningImages()
    {
        var files = new List<string>();
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                // A process without a main module adds null.
                files.Add(process.MainModule?.FileName);
            }
            catch (Exception)
            {
                continue; // Exited or not ours to read; its image can no longer pin anything
            }
            finally
            {
                // Runs on every path, including a skipped process, so no handle outlives the scan.
                process.Dispose();
            }
        }

        return files;
    }

    /// <summary>
    /// The canonical form of <paramref name="path"/>, or null where there is none to compute — on
    /// Windows no second spelling is looked for.
    /// </summary>
    internal static string RealPath(string path)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return null;
        }

        try
        {
            // A zero buffer makes realpath allocate the result, which is freed once it has been
            // copied.
            var resolved = realpath(path, IntPtr.Zero);
            if (resolved == IntPtr.Zero)
            {
                // A path that cannot be resolved, such as one that does not exist, is matched only
                // as handed in.
                return null;
            }

            try
            {
                return Marshal.PtrToStringAnsi(resolved);
            }
            finally
            {
                free(resolved);
            }
        }
        catch (Exception)
        {
            return null;
        }
    }
}
