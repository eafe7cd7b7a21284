/*
 * Starts a process and wraps it in ProcessInfo, even when Process.Start returns null.
 */
using System.Diagnostics;

namespace UiPath.Connected.Updater.Api.Processes;

internal class ProcessStarter : IProcessStarter
{
    public IProcessInfo Start(ProcessStartInfo startInfo)
    {
        var process = Process.Start(startInfo);
        return new ProcessInfo(process);
    }
}
