using System;
using System.IO;

namespace UiPath.Connected.MacOS.Updater.MacOsCli
{
    /// <summary>
    /// Routes the CLI's user-facing output to the streams it should go to, so <see cref="Program.Run"/> can be driven
    /// in-process with captured writers for tests. The <see cref="Default"/> instance targets the real console.
    /// Diagnostics still go through <see cref="System.Diagnostics.Trace"/>; this only sees messages that are
    /// addressed to the caller's terminal.
    /// </summary>
    internal sealed class CliConsole
    {
        /// <summary>The shared instance used by <c>Program.Main</c> when no capture is needed.</summary>
        internal static readonly CliConsole Default = new CliConsole();

        // Null means "the live console", resolved per write so a redirected stream is still followed.
        // Tests pass their own writers through the <see cref="Program.Run"/> overload.
        private readonly TextWriter _out;
        private readonly TextWriter _error;
        /// <summary>
        /// Null defers to the live check of whether stderr is redirected. Tests set it explicitly,
        /// because a captured writer is never a terminal.
        /// </summary>
        private readonly bool? _errorIsTerminal;

        /// <summary>
        /// Every argument defaults to null, which keeps all three settings on the live console.
        /// </summary>
        internal CliConsole(TextWriter output = null, TextWriter error = null, bool? errorIsTerminal = null)
        {
            _out = output;
            _error = error;
            _errorIsTerminal = errorIsTerminal;
        }

        /// <summary>The writer a command's own reply is printed to.</summary>
        internal TextWriter Out => _out ?? Console.Out;

        /// <summary>The writer CLI-only diagnostics go to: failures, hints, progress notes.</summary>
        internal TextWriter Error => _error ?? Console.Error;

        /// <summary>
        /// Writes a line unconditionally. Reserved for things that must be seen even when other output is
        /// redirected, such as a startup failure: <see cref="WriteNote"/> stays quiet under redirection, and an
        /// error that can't be displayed is worse than one that's slightly redundant.
        /// </summary>
        internal void WriteError(string line) => Error.WriteLine(line);

        /// <summary>Writes a CLI-only hint or progress note, but only when the terminal is watching.</summary>
        internal void WriteNote(string line)
        {
            // An explicit setting wins over the console check, so a test can force notes on or off
            // whatever the real stderr is.
            bool interactive = _errorIsTerminal ?? !Console.IsErrorRedirected;
            if (interactive)
            {
                Error.WriteLine(line);
            }
        }
    }
}
