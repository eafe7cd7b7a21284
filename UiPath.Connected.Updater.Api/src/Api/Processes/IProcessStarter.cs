/*
 * Starts a process from a ProcessStartInfo and returns an IProcessInfo handle to it.
 */
using System.Diagnostics;

namespace UiPath.Connected.Updater.Api.Processes;

internal interface IProcessStarter
{
    IProcessInfo Start(ProcessStartInfo startInfo);
}
