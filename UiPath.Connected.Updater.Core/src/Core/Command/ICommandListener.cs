/*
 * Declares starting and stopping the command server, and reports whether an exclusive command is
 * running.
 */
namespace UiPath.Connected.Updater.Core.Command;

public interface ICommandListener
{
    Task StartServer(bool perUser = false);
    Task StopServer();
    bool IsExclusiveCommandRunning { get; }
}
