/*
 * Handle on a started process: exit code, captured output, waiting and killing.
 */
using System;

namespace UiPath.Connected.Updater.Api.Processes;

internal interface IProcessInfo : IDisposable
{
    int? ExitCode { get; }

    string? StandardOutput { get; }

    void WaitForExit();

    bool WaitForExit(int timeoutMs);

    void Kill();
}
