/*
 * Declares one asynchronous operation, EnsureProcessesKilled, keyed by an installer version
 * string.
 */
namespace UiPath.Connected.Updater.Core.MopNinja;

public interface IMopNinja
{
    Task EnsureProcessesKilled(string installerVersion);
}
