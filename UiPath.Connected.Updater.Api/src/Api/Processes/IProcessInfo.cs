/*
 * Handle to a started process: its exit code, captured standard output, waits with or without a
 * timeout, kill, and disposal.
 */
namespace UiPath.Connected.Updater.Api.Processes;

internal interface IProcessInfo : IDisposable
{
    int? ExitCode { get; }

    string StandardOutput { get; }

    void WaitForExit();
    bool WaitForExit(int timeoutMs);

    void Kill();
}
