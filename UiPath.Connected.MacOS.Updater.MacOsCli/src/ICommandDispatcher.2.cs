/*
 * Contract for connecting to the updater daemon, then sending it command lines.
 */
namespace UiPath.Connected.MacOS.Updater.MacOsCli;

public interface ICommandDispatcher
{
    Task<int> Dispatch(string command, bool wait, int waitTimeout);

    Task<int> ConnectToServer(bool dispatchOnly, bool perUser, bool emitTelemetry = true);
}
