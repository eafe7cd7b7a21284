/*
 * Starts a process and wraps it; a null result from Process.Start becomes a ProcessInfo whose
 * waits and kill do nothing.
 */
using System.Diagnostics;

namespace UiPath.Connected.Updater.Api.Processes
{
    internal class ProcessStarter : IProcessStarter
    {
        public IProcessInfo Start(ProcessStartInfo startInfo)
        {
            var process = Process.Start(startInfo);
            return new ProcessInfo(process);
        }
    }
}
