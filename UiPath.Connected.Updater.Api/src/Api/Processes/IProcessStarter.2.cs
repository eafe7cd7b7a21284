/*
 * Starts a process and returns a handle to it.
 */
using System.Diagnostics;

namespace UiPath.Connected.Updater.Api.Processes;

internal interface IProcessStarter
{
    IProcessInfo Start(ProcessStartInfo startInfo);
}
