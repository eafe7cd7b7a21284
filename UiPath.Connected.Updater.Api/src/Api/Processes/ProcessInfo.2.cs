/*
 * Wraps a started process. When standard output is redirected, a background task drains it line by
 * line into a locked buffer, so the child does not stall on a full pipe. After the process exits,
 * a wait also gives that reader a bounded time to finish before StandardOutput is read. A null
 * process is tolerated: waits return at once and ExitCode is null.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;

namespace UiPath.Connected.Updater.Api.Processes;

internal class ProcessInfo : IProcessInfo
{
    /// <summary>
    /// Bounds both the wait for the reader after exit and the wait for the process after Kill.
    /// </summary>
    const int ReaderDrainTimeoutMs = 2000;

    readonly Process _process;
    readonly StringBuilder? _standardOutput;
    readonly Task? _outputReaderTask;

    public ProcessInfo(Process process)
    {
        _process = process;
        // Process.Start can return null, and output that was not redirected cannot be read.
        if (_process is not null && _process.StartInfo.RedirectStandardOutput)
        {
            _standardOutput = new StringBuilder();
            _outputReaderTask = Task.Run(() => DrainStandardOutput(_process, _standardOutput));
        }
    }

    /// <summary>
    /// The ExitCode property throws if the process has not exited yet.
    /// </summary>
    public int? ExitCode => _process?.ExitCode;

    public string? StandardOutput
    {
        get
        {
            if (_standardOutput is null)
                return null;

            // This lock pairs with the reader's appends, so a read taken mid-drain sees only whole
            // lines.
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
        if (_process is null)
            return true;
        // On timeout the drain wait is skipped and false is returned, so the output may still be
        // growing.
        if (!_process.WaitForExit(timeoutMs))
            return false;
        WaitForOutputDrain();
        return true;
    }

    void WaitForOutputDrain()
    {
        if (_outputReaderTask is not null && !_outputReaderTask.Wait(ReaderDrainTimeoutMs))
        {
            Trace.TraceWarning(
                $"ProcessInfo: stdout reader did not complete within {ReaderDrainTimeoutMs}ms after process exit; StandardOutput may be truncated.");
        }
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
                // Gives the killed process a bounded time to exit instead of blocking
                // indefinitely.
                _process.WaitForExit(ReaderDrainTimeoutMs);
            }
        }
        catch (InvalidOperationException)
        {
            // The process object is not associated with a process (it already ended).
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            Trace.TraceWarning($"ProcessInfo: failed to kill process: {ex.Message}");
        }
    }

    public void Dispose() => _process?.Dispose();

    static void DrainStandardOutput(Process process, StringBuilder destination)
    {
        try
        {
            string? line;
            // ReadLine returns null at end of stream, which comes once the child closes its
            // output.
            while ((line = process.StandardOutput.ReadLine()) is not null)
            {
                lock (destination)
                    destination.AppendLine(line);
            }
        }
        catch (ObjectDisposedException)
        {
            // The reader was disposed while we were blocked on a read; whatever was buffered before is still reported.
        }
        catch (InvalidOperationException)
        {
            // The output stream closed without any data being read.
        }
        catch (Exception ex)
        {
            Trace.TraceWarning($"ProcessInfo: error reading stdout: {ex.Message}");
        }
    }
}
