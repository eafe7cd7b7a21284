/*
 * Adds a Start taking a pipe name, a perUser flag and a concurrent-connections flag that defaults
 * to off.
 */
namespace UiPath.Connected.Updater.Communication;
public interface IPipeServer : INamedPipeComponent
{
	public Task Start(string pipename, bool perUser, bool acceptConcurrentConnections = false);
}
