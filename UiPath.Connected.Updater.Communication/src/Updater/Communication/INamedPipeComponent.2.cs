/*
 * Declares the contract shared by the pipe client and server: plain sends, sends that wait for a
 * reply message with an optional timeout, a Task-returning receive event, and Stop.
 */
namespace UiPath.Connected.Updater.Communication;

public interface INamedPipeComponent
{
	public Task Send(Message message);

	public Task<Message> SendAndWait(Message message, CancellationToken cancellationToken);

	public Task<Message> SendAndWait(Message message, CancellationToken cancellationToken, int timeoutMiliseconds);

	public event TaskEventHandler<MessageEventArgs> MessageReceived;

	public Task Stop();
}
