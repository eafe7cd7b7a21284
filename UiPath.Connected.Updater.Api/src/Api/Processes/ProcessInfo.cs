using System;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;

namespace UiPath.Connected.Updater.Api.Processes
{
    /// <summary>
    /// Wraps a possibly null Process: every member returns or does nothing when there is none. When
    /// stdout is redirected, a background task reads it from construction onward so a chatty child
    /// cannot fill the pipe and block.
    /// </summary>
    internal class ProcessInfo : IProcessInfo
    {
        /// <summary>
        /// Upper bound for waiting on the stdout reader once <see cref="Process.WaitForExit"/> has returned.
        /// The async read loop normally finishes as soon as the pipe reaches end-of-stream, which is triggered
        /// by process exit, so a full bound here should never be observed in practice.
        /// </summary>
        private const int ReaderDrainTimeoutMs = 2000;

        private readonly Process _process;
        private readonly StringBuilder _standardOutput;
        private readonly Task? _outputReaderTask;

        public ProcessInfo(Process process)
        {
            _process = process;

            // Reading has to start now rather than at WaitForExit, otherwise output larger than
            // the pipe buffer would stall the child and the wait would never end.
            if (_process is not null && _process.StartInfo.RedirectStandardOutput)
            {
                _standardOutput = new StringBuilder();
                _outputReaderTask = Task.Run(() => DrainStandardOutput(_process, _standardOutput));
            }
        }

        /// <summary>
        /// Null when no process was started; Process.ExitCode throws until the process has exited.
        /// </summary>
        public int? ExitCode => _process?.ExitCode;

        /// <summary>
        /// Null unless stdout was redirected; it may hold only part of the output until a wait has
        /// returned.
        /// </summary>
        public string? StandardOutput
        {
            get
            {
                if (_standardOutput is null)
                    return null;

                lock (_standardOutput)
                    return _standardOutput.ToString();
            }
        }

        public void WaitForExit()
        {
            if (_process is null)
                return;

            _process.WaitForExit();
            WaitForOutputDrain();
        }

        public bool WaitForExit(int timeoutMs)
        {
            // With no process there is nothing to wait on, so it reports as exited.
            if (_process is null)
                return true;

            if (!_process.WaitForExit(timeoutMs))
                return false;

            // Output is drained only after a real exit; a timed-out wait leaves the reader
            // running.
            WaitForOutputDrain();
            return true;
        }

        private void WaitForOutputDrain()
        {
            if (_outputReaderTask is null)
                return;

            // Keep a still-live reader attached to the shared StandardOutput StreamReader: if it stops
            // after a timed-out wait and leaves line buffering partially consumed, later reads can
            // return split fragments. A bounded delay on the rare timeout path is the safer tradeoff.
            if (!_outputReaderTask.Wait(ReaderDrainTimeoutMs))
                Trace.TraceWarning($"ProcessInfo: stdout reader did not complete within {ReaderDrainTimeoutMs}ms after process exit; StandardOutput may be truncated.");
        }

        public void Kill()
        {
            if (_process is null)
                return;

            try
            {
                if (!_process.HasExited)
                {
                    _process.Kill();
                    // Bounded wait for exit to ensure the child process was actually
                    // terminated, but without blocking indefinitely on a hung child.
                    _process.WaitForExit(ReaderDrainTimeoutMs);
                }
            }
            catch (InvalidOperationException)
            {
                // Process already exited between HasExited check and Kill — nothing to do.
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                Trace.TraceWarning("ProcessInfo: failed to kill process: " + ex.Message);
            }
        }

        public void Dispose()
        {
            _process?.Dispose();
        }

        private static void DrainStandardOutput(Process process, StringBuilder destination)
        {
            try
            {
                // Each line is added with AppendLine, so the child's line endings become
                // Environment.NewLine in StandardOutput.
                while (process.StandardOutput.ReadLine() is { } line)
                {
                    lock (destination)
                        destination.AppendLine(line);
                }
            }
            catch (ObjectDisposedException)
            {
                // Process was disposed before its stdout stream finished draining.
            }
            catch (InvalidOperationException)
            {
                // Process was disposed before its stdout stream finished draining.
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("ProcessInfo: error reading stdout: " + ex.Message);
            }
        }
    }
}
