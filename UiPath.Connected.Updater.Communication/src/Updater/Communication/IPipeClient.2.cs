/*
 * Adds a Start taking a pipe name, a Connected event and connection state to the shared pipe
 * contract.
 */
namespace UiPath.Connected.Updater.Communication;

public interface IPipeClient : INamedPipeComponent
{
	public Task Start(string pipename, bool dispatchOnly, int timeoutMiliseconds = 30000);

	public event EventHandler<EventArgs> Connected;

	public bool IsConnected { get; }
}
