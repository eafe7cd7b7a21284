/*
 * Extracts zip archives with ditto, moves directory trees, and finds the first entry under a
 * directory not owned by the effective user, using find. Every operation goes through three
 * injected delegates: a rename, an effective user id lookup and a process runner that takes a tool
 * path and arguments and returns its output. The public constructor binds these to Directory.Move,
 * geteuid and the class's Run method.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using UiPath.Connected.Updater.Core.Installation;

namespace UiPath.Connected.MacOS.Updater.Shared
{
    public sealed partial class DittoArchive : IMetadataPreservingArchive
    {
        private const string Ditto = "/usr/bin/ditto";
        private const string Chown = "/usr/sbin/chown";
        private const string Find = "/usr/bin/find";

        private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(10);

        private readonly Action<string, string> _rename;
        private readonly Func<uint> _euid;
        private readonly Func<string, string[], string> _run;

        [DllImport("libc", EntryPoint = "geteuid")]
        private static extern uint geteuid();

        /// <summary>Production wiring: real rename, real effective user id, real <c>Process.Start</c>.</summary>
        public DittoArchive()
            : this(Directory.Move, geteuid, Run)
        {
        }

        internal DittoArchive(Action<string, string> rename)
            : this(rename, geteuid, Run)
        {
        }

        internal DittoArchive(Action<string, string> rename, Func<uint> euid, Func<string, string[], string> run)
        {
            _rename = rename;
            _euid = euid;
            _run = run;
        }

        public void Extract(string zipPath, string destinationDir)
        {
            _run(Ditto, ["-x", "-k", zipPath, destinationDir]);

            // An effective user id of 0 means the process runs as root, so the extracted tree is
            // handed recursively to uid 0 and gid 0; -P keeps chown from following symbolic links.
            if (_euid() is 0)
            {
                _run(Chown, ["-R", "-P", "0:0", destinationDir]);
            }
        }

        public void MoveTree(string sourceDir, string destinationDir)
        {
            // A failed rename falls back to copying only when the destination does not exist yet;
            // otherwise the IOException propagates to the caller.
            try
            {
                _rename(sourceDir, destinationDir);
                return;
            }
            catch (IOException) when (!Directory.Exists(destinationDir))
            {
            }

            _run(Ditto, [sourceDir, destinationDir]);

            // The copy succeeded, so failing the install over an unremovable source would be wrong.
            try
            {
                Directory.Delete(sourceDir, true);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        public string? FindEntryNotOwnedByCurrentUser(string directory)
        {
            string owner = _euid().ToString(CultureInfo.InvariantCulture);
            // The "!" before -user matches entries owned by anyone else, and -quit stops at the
            // first match, so at most one path is printed.
            string found = _run(Find, [directory, "!", "-user", owner, "-print", "-quit"]);

            string trimmed = found.Trim();

            // Empty output means no entry was found, reported as null.
            return trimmed.Length == 0 ? null : trimmed;
        }
    }
}
