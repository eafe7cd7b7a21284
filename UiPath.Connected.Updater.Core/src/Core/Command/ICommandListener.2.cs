/*
 * Declares starting and stopping the command server, and exclusive-command status.
 */
namespace UiPath.Connected.Updater.Core.Command;

public interface ICommandListener
{
    Task StartServer(bool perUser);

    Task StopServer();

    bool IsExclusiveCommandRunning { get; }
};
